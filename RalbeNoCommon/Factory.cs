using System;

namespace RalbeNoCommon
{
    public class Factory
    {
        public static IAnalysisServices CreateInstance()
        {
            // CodeBase is a file URI, so it is turned into a Uri and the directory of its LocalPath
            // is the plain path next to this assembly.
            Uri uri = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            var path = System.IO.Path.GetDirectoryName(uri.LocalPath);
            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(path, "aw4pInternal.dll"));
            // Create an instance of the analysis services class dynamically
            return assembly.CreateInstance("RalbeNoInternal.AnalysisServices") as IAnalysisServices;

        }
    }
}
