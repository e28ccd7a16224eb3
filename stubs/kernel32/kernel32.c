/* Stand-in for the two kernel32 profile-string calls of Windows
 * (GetPrivateProfileString, WritePrivateProfileString), built as
 * libkernel32.so for Mono so that IniFile runs unchanged on Linux:
 *     gcc -shared -fPIC -o libkernel32.so kernel32.c
 * INI format: "[section]" and "key=value" lines, names compared
 * case-insensitively; any other line is kept as it is. */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Read a whole file into a NUL-terminated buffer; NULL if it can't be read. */
static char *slurp(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    if (!f) return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*len = ftell(f)) >= 0 &&
        fseek(f, 0, SEEK_SET) == 0 && (buf = malloc(*len + 1)) != NULL) {
        *len = (long)fread(buf, 1, *len, f);
        buf[*len] = '\0';
    }
    fclose(f);
    return buf;
}

/* Shrink the span [*s, *e) past whitespace on both sides. */
static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

/* Classify the line [p, e): 0 blank, 1 "[name]", 2 "key=value", 3 other.
 * Sets [*a, *b) to the trimmed name or key and [*v, *w) to the value. */
static int parse(const char *p, const char *e, const char **a, const char **b,
                 const char **v, const char **w)
{
    const char *q;
    trim(&p, &e);
    if (p == e) return 0;
    if (*p == '[' && (q = memchr(p, ']', e - p)) != NULL) {
        *a = p + 1; *b = q; trim(a, b);
        return 1;
    }
    if (*p != ';' && *p != '#' && (q = memchr(p, '=', e - p)) != NULL) {
        *a = p; *b = q; trim(a, b);
        *v = q + 1; *w = e; trim(v, w);
        return 2;
    }
    return 3;
}

/* Does the span [a, b) equal name, ignoring case? */
static int same(const char *a, const char *b, const char *name)
{
    size_t n = name ? strlen(name) : 0;
    return name && (size_t)(b - a) == n && strncasecmp(a, name, n) == 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    long len = 0;
    char *buf = path ? slurp(path, &len) : NULL;
    const char *val = def ? def : "", *ve = val + strlen(val);
    const char *p, *e, *a, *b, *v, *w;
    int in = 0, kind;
    size_t n = 0;

    for (p = buf; buf && p < buf + len; p = e + 1) {
        if (!(e = memchr(p, '\n', buf + len - p))) e = buf + len;
        if ((kind = parse(p, e, &a, &b, &v, &w)) == 1) in = same(a, b, section);
        else if (kind == 2 && in && same(a, b, key)) { val = v; ve = w; break; }
    }
    if (ret && size > 0) {   /* copy, truncated to size-1 chars */
        n = (size_t)(ve - val) < (size_t)size ? (size_t)(ve - val) : (size_t)size - 1;
        memcpy(ret, val, n);
        ret[n] = '\0';
    }
    free(buf);
    return (int)n;
}

/* Insert the line "key=val" at offset pos of out (o bytes used); returns new o. */
static size_t insert(char *out, size_t o, size_t pos, const char *key, const char *val)
{
    size_t nl = pos > 0 && out[pos - 1] != '\n', kl = strlen(key), vl = strlen(val);
    char *q = out + pos;
    memmove(q + nl + kl + vl + 2, q, o - pos);
    if (nl) *q++ = '\n';
    memcpy(q, key, kl); q[kl] = '=';
    memcpy(q + kl + 1, val, vl); q[kl + 1 + vl] = '\n';
    return o + nl + kl + vl + 2;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *path)
{
    long len = 0;
    char *buf, *out;
    const char *p, *e, *a, *b, *v, *w;
    size_t o = 0, ins = 0, n;
    int in = 0, found = 0, done = 0, kind, ok;
    FILE *f;

    if (!section || !key || !path) return 0;   /* "flush the cache": nothing to do */
    if (!(buf = slurp(path, &len))) {
        if (errno != ENOENT || !(buf = calloc(1, 1))) return 0;
        len = 0;                                /* missing file: start empty */
    }
    out = malloc(len + strlen(section) + strlen(key) + (val ? strlen(val) : 0) + 8);
    if (!out) { free(buf); return 0; }

    for (p = buf; p < buf + len; p = e + 1) {
        if (!(e = memchr(p, '\n', buf + len - p))) e = buf + len;
        if ((kind = parse(p, e, &a, &b, &v, &w)) == 1) {
            if (in && !done && val) o = insert(out, o, ins, key, val);
            if (in) done = 1;                   /* leaving the target section */
            in = same(a, b, section);
            found |= in;
        }
        if (kind == 2 && in && !done && same(a, b, key)) {
            done = 1;                           /* replace the line, or drop it */
            if (val) o += sprintf(out + o, "%s=%s\n", key, val);
        } else {
            n = (size_t)(e - p) + (e < buf + len);   /* the line and its '\n' */
            memcpy(out + o, p, n);
            o += n;
        }
        if (in && kind != 0) ins = o;           /* end of the section's last line */
    }
    if (in && !done && val) o = insert(out, o, ins, key, val);
    if (!found && val)                          /* new section at the end */
        o += sprintf(out + o, "%s[%s]\n%s=%s\n",
                     o > 0 && out[o - 1] != '\n' ? "\n" : "", section, key, val);

    ok = (f = fopen(path, "wb")) != NULL && fwrite(out, 1, o, f) == o;
    if (f && fclose(f) != 0) ok = 0;
    free(buf);
    free(out);
    return ok;
}
