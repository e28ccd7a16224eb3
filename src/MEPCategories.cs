using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace GarveVo
{
    /// <summary>
    /// The MEP family categories used for filtering elements
    /// </summary>
    public static class MEPCategories
    {
        // cable tray fitting, conduit fitting, duct fitting, duct terminal, electrical equipment, electrical fixtures,
        // lighting devices, lighting fixtures, mechanical equipment, pipe fitting, plumbing fixtures, specialty equipment, sprinklers
        public static List<ElementFilter> listCat()
        {
            return new List<ElementFilter>()
            {
             new ElementCategoryFilter(BuiltInCategory.OST_CableTrayFitting),
             new ElementCategoryFilter(BuiltInCategory.OST_ConduitFitting),
             new ElementCategoryFilter(BuiltInCategory.OST_DuctFitting),
             new ElementCategoryFilter(BuiltInCategory.OST_DuctTerminal),   
             new ElementCategoryFilter(BuiltInCategory.OST_ElectricalEquipment),
             new ElementCategoryFilter(BuiltInCategory.OST_ElectricalFixtures),
             new ElementCategoryFilter(BuiltInCategory.OST_LightingDevices),
             new ElementCategoryFilter(BuiltInCategory.OST_LightingFixtures),
             new ElementCategoryFilter(BuiltInCategory.OST_MechanicalEquipment),
             new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting),
             new ElementCategoryFilter(BuiltInCategory.OST_PlumbingFixtures),
             new ElementCategoryFilter(BuiltInCategory.OST_SpecialityEquipment),
             new ElementCategoryFilter(BuiltInCategory.OST_Sprinklers)
            };
        }
    }
}
