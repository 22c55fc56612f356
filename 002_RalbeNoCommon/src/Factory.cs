using System;

namespace RalbeNoCommon
{
    public class Factory
    {
        public static IAnalysisServices CreateInstance()
        {
            // CodeBase is a file URI, so the directory is turned into a Uri and its LocalPath is
            // used to get a plain path next to this assembly.
            var path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            Uri uri = new Uri(path);
            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(uri.LocalPath, "aw4pInternal.dll"));
            var types = assembly.GetTypes();
            // Create an instance of the analysis services class dynamically
            return assembly.CreateInstance("RalbeNoInternal.AnalysisServices") as IAnalysisServices;

        }
    }
}
