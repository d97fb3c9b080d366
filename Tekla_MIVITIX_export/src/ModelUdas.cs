/*
 * Builds a table of user-defined attribute names found on the model's beams, plates, poured and
 * surface objects and reinforcement, each mapped to "string", "int" or "double". Get asks the
 * model selector for all objects of each listed kind and passes every enumerator to AddUdas.
 * AddUdas reads the three typed attribute tables of each object and adds only names not seen yet.
 * Because the first type recorded for a name is kept, the order of kinds in Get, and of string,
 * int and double within AddUdas, decides the result when one name is stored with different types.
 * A "CUSTOM" entry is added last if no object supplied one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;

namespace Tekla_MIVITIX_export
{
    public static class ModelUdas
    {
        /// <summary>
        /// Returns a new dictionary on each call; for a model with none of these objects it holds
        /// only the "CUSTOM" entry.
        /// </summary>
        public static Dictionary<string, string> Get(Model tsModel)
        {
            var udas = new Dictionary<string, string>();

            //Each object type has to be checked individually
            var allBeams = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.BEAM) as ModelObjectEnumerator;
            // Every block repeats the same three steps for one object kind: select all objects of
            // that kind, set SelectInstances to false on the enumerator, and merge their
            // attributes into the shared dictionary.
            allBeams.SelectInstances = false;
            AddUdas(allBeams, ref udas);

            var allWalls = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.CONTOURPLATE) as ModelObjectEnumerator;
            allWalls.SelectInstances = false;
            AddUdas(allWalls, ref udas);

            var allLoftedPlates = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.LOFTED_PLATE) as ModelObjectEnumerator;
            allLoftedPlates.SelectInstances = false;
            AddUdas(allLoftedPlates, ref udas);

            var allBentPlates = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.BENT_PLATE) as ModelObjectEnumerator;
            allBentPlates.SelectInstances = false;
            AddUdas(allBentPlates, ref udas);

            var allPolyBeams = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.POLYBEAM) as ModelObjectEnumerator;
            allPolyBeams.SelectInstances = false;
            AddUdas(allPolyBeams, ref udas);

            var allBrepParts = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.BREP) as ModelObjectEnumerator;
            allBrepParts.SelectInstances = false;
            AddUdas(allBrepParts, ref udas);

            var allCustomParts = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.CUSTOM_PART) as ModelObjectEnumerator;
            allCustomParts.SelectInstances = false;
            AddUdas(allCustomParts, ref udas);

            var allPourObjects = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.POUR_OBJECT) as ModelObjectEnumerator;
            allPourObjects.SelectInstances = false;
            AddUdas(allPourObjects, ref udas);

            var allSurfaceObjects = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.SURFACE_OBJECT) as ModelObjectEnumerator;
            allSurfaceObjects.SelectInstances = false;
            AddUdas(allSurfaceObjects, ref udas);

            var allRebarGroups = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.REBARGROUP) as ModelObjectEnumerator;
            allRebarGroups.SelectInstances = false;
            AddUdas(allRebarGroups, ref udas);

            var allRebarMeshes = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.REBARMESH) as ModelObjectEnumerator;
            allRebarMeshes.SelectInstances = false;
            AddUdas(allRebarMeshes, ref udas);

            var allRebarStrands = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.REBARSTRAND) as ModelObjectEnumerator;
            allRebarStrands.SelectInstances = false;
            AddUdas(allRebarStrands, ref udas);

            var allStrands = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.REBARSTRAND) as ModelObjectEnumerator;
            allStrands.SelectInstances = false;
            AddUdas(allStrands, ref udas);

            var allSingleRebars = tsModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.SINGLEREBAR) as ModelObjectEnumerator;
            allSingleRebars.SelectInstances = false;
            AddUdas(allSingleRebars, ref udas);

            //Go into create to see what is the type of the UDAs gained from Custom functions.
            if (!udas.TryGetValue("CUSTOM", out _))
            {
                // Added only when missing, so an actual attribute named CUSTOM found on an object
                // keeps its own type.
                udas.Add("CUSTOM", "string");
            }

            return udas;
        }

        /// <summary>
        /// Walks the enumerator to its end. A name already in the dictionary is left untouched,
        /// which keeps the first type seen.
        /// </summary>
        private static void AddUdas(ModelObjectEnumerator mObjects, ref Dictionary<string, string> udas)
        {
            while (mObjects.MoveNext())
            {
                // Fresh tables for each object, so each pass reads only that object's attributes.
                Hashtable stringUserProperties = new Hashtable();
                Hashtable intUserProperties = new Hashtable();
                Hashtable doubleUserProperties = new Hashtable();

                mObjects.Current.GetStringUserProperties(ref stringUserProperties);
                mObjects.Current.GetIntegerUserProperties(ref intUserProperties);
                mObjects.Current.GetDoubleUserProperties(ref doubleUserProperties);

                var stringKeys = stringUserProperties.Keys.GetEnumerator();
                var intKeys = intUserProperties.Keys.GetEnumerator();
                var doubleKeys = doubleUserProperties.Keys.GetEnumerator();

                // Within one object, string names are added first, then int names, then double
                // names. For example, a name first met as "int" on a beam stays "int" even if a
                // later plate stores it as a double.
                while (stringKeys.MoveNext())
                {
                    var key = stringKeys.Current as string;
                    if (!udas.TryGetValue(key, out _))
                    {
                        udas.Add(key, "string");
                    }
                }
                while (intKeys.MoveNext())
                {
                    var key = intKeys.Current as string;
                    if (!udas.TryGetValue(key, out _))
                    {
                        udas.Add(key, "int");
                    }
                }
                while (doubleKeys.MoveNext())
                {
                    var key = doubleKeys.Current as string;
                    if (!udas.TryGetValue(key, out _))
                    {
                        udas.Add(key, "double");
                    }
                }
            }
        }
    }
}
