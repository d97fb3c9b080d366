/*
 * Builds C# source text around code snippets taken from the export configuration, compiles it in
 * memory with Roslyn against the Tekla model assembly, and returns the resulting type for callers
 * to reflect on. Fixed templates carry a //CODE_HERE marker that is replaced by the config's
 * part-type, quantity-type and custom-property code. The pieces are concatenated inside a
 * namespace and class wrapper. The source is then parsed, compiled and emitted to a memory stream,
 * and loaded. GetTeklaVersion only decides where the model DLL reference is read from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Tekla.Structures;
using Tekla.Structures.Model;

namespace Tekla_MIVITIX_export
{
    public static class CustomFunctions
   {
      public static Type Create(Log log, ExportData config)
      {
         // Stays null unless the emit succeeds, so callers receive null after any compile error
         // and must check for it.
         Type customFunctionsType = null;
         // Each template's trailing return supplies a default when the inserted snippet falls
         // through without returning a value.
         string partTypeStructure = @"
            public static string GetPartType(ModelObject mObject)
            {
               //CODE_HERE
               return """";
            }
";

         string quantityTypeStructure = @"
            public static string GetQuantityType(ModelObject mObject, string partType)
            {
               //CODE_HERE
               return """";
            }
";
         // _NN_ becomes the property name, so "Width" yields CustomProperty_Width. Names must
         // therefore be valid identifiers, and a repeated name produces a duplicate method that
         // fails compilation.
         string customPropertyStructureString = @"
            public static string CustomProperty_NN_(ModelObject mObject)
            {
               //CODE_HERE
               return """";
            }
";
         string customPropertyStructureDouble = @"
            public static double CustomProperty_NN_(ModelObject mObject)
            {
               //CODE_HERE
               return 0.0;
            }
";
         string customPropertyStructureInt = @"
            public static int CustomProperty_NN_(ModelObject mObject)
            {
               //CODE_HERE
               return 0;
            }
";

         // The wrapper fixes the namespace and class name because the loaded type is later looked
         // up by exactly this full name.
         string codeStructureStart = @"
            using System;
            using Tekla.Structures.Model;

            namespace Tekla_MIVITIX_export
            {
               public class CustomFunctions
               {
                  //FUNCTIONS_HERE
";

         string codeStructureEnd = @"
               }
            }
";
         string functionsCode = codeStructureStart;
         functionsCode += partTypeStructure.Replace("//CODE_HERE", config.GetPartType);
         log.WriteLog("CustomFunctions: GetPartType");

         functionsCode += quantityTypeStructure.Replace("//CODE_HERE", config.GetQuantityType);
         log.WriteLog("CustomFunctions: GetQuantityType");

         // Type is matched case-sensitively against "double", "int" and "string". Any other value
         // is skipped without a log error and produces no method.
         foreach (Custom custom in config.CustomProperties)
         {
            log.WriteLog("CustomFunctions: " + custom.PropertyName);
            if (custom.Type == "double")
            {
               // The name is substituted before the snippet is inserted, so a literal _NN_ inside
               // custom.Code is left untouched.
               functionsCode += customPropertyStructureDouble.Replace("_NN_", custom.PropertyName).Replace("//CODE_HERE", custom.Code);
            }
            else if (custom.Type == "int")
            {
               functionsCode += customPropertyStructureInt.Replace("_NN_", custom.PropertyName).Replace("//CODE_HERE", custom.Code);
            }
            else if (custom.Type == "string")
            {
               functionsCode += customPropertyStructureString.Replace("_NN_", custom.PropertyName).Replace("//CODE_HERE", custom.Code);
            }
         }

         functionsCode += codeStructureEnd;


         var tree = CSharpSyntaxTree.ParseText(functionsCode);
         // A random name gives each compilation a distinct assembly identity, so repeated calls
         // can load side by side.
         var assemblyName = Path.GetRandomFileName();
         // For 2021 and earlier the model DLL is read from the plugins subfolder of XSBIN. From
         // 2022 on it is read from XSBIN itself.
         var modelDll = TeklaStructuresVariables.Get("XSBIN") + "\\plugins" + "\\Tekla.Structures.Model.dll";
         if (GetTeklaVersion().Major > 2021)
         {
            modelDll = TeklaStructuresVariables.Get("XSBIN") + "\\Tekla.Structures.Model.dll";
         }
         // Only the core library, the LINQ assembly and the model DLL are referenced, so snippets
         // using types from other assemblies fail to compile.
         var references = new MetadataReference[]
         {
            MetadataReference.CreateFromFile(typeof(object).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(Enumerable).Assembly.Location),
            MetadataReference.CreateFromFile(modelDll)
         };

         var compilation = CSharpCompilation.Create(
             assemblyName,
             syntaxTrees: new[] { tree },
             references: references,
             options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

         using (var ms = new MemoryStream())
         {
            var result = compilation.Emit(ms);

            if (!result.Success)
            {
               // Only errors and warnings promoted to errors are logged; ordinary warnings are
               // dropped.
               var failures = result.Diagnostics.Where(diagnostic =>
                    diagnostic.IsWarningAsError ||
                    diagnostic.Severity == DiagnosticSeverity.Error);

               foreach (Diagnostic diagnostic in failures)
               {
                  log.WriteLog(diagnostic.Id + ": " + diagnostic.GetMessage());
               }
            }
            else
            {
               ms.Seek(0, SeekOrigin.Begin);

               System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(ms.ToArray());
               customFunctionsType = assembly.GetType("Tekla_MIVITIX_export.CustomFunctions");
            }
         }
         return customFunctionsType;
      }

      /// <summary>
      /// Falls back to reading the leading numeric token when the reported string is not a plain
      /// version. "2018i SP3" becomes 2018.1 because of the trailing i, and "2021 SP2" becomes
      /// 2021.0. int.Parse throws if the token is not numeric.
      /// </summary>
      private static Version GetTeklaVersion()
      {
         string version = TeklaStructuresInfo.GetCurrentProgramVersion();
         Version parsedVersion;

         if (!Version.TryParse(version, out parsedVersion))
         {
            string versionTag = version.Split(' ').First();
            int minor = 0;
            if (versionTag.EndsWith("i"))
            {
               versionTag = versionTag.Remove(versionTag.Length - 1);
               minor = 1;
            }
            parsedVersion = new Version(int.Parse(versionTag), minor);
         }
         return parsedVersion;
      }
   }
}
