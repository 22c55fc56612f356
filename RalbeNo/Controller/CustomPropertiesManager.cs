using System;
using System.Diagnostics;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalbeNo.Controller
{
    /// <summary>
    /// MS doesn't have an API to manage extended properties of MDI attachment.
    /// 
    /// The extended properties are inside the workbook package. Keeping them in the < TableCustomPropertiesPart > 
    /// of the table is risky: when the Excel doesn't save the custom properties, the properties are lost, 
    /// same happens if the table is renamed.
    /// 
    /// This class uses the built-in worksheet custom properties instead. This solution needs the 
    /// rootsheet available.
    /// </summary>
    class CustomPropertiesManager
    {
        /// <summary>
        /// Every stored name goes through this format, so lookups, sets and deletes must all use
        /// _NAME to find the same property.
        /// </summary>
        const string FORMAT_PROP = "ralvevik.{0}";

        static Func<string, string> _NAME = (x) => { return string.Format(FORMAT_PROP, x); };

        internal const string ROOTSHEET = "rootsheet";
        internal const string SETTINGS = "SETTINGS";
        internal const string RUNNING = "RUNNING";
        internal const string ID = "ID";

        internal const string SHEET_WBKTABLE = "SHEET_WBKTABLE";

        /// <summary>
        /// rootsheet is the only document to save the MDI attachment information.
        /// </summary>
        /// <param name="workbook"></param>
        /// <returns></returns>
        internal static Excel.Worksheet GetRootWorksheet(Excel.Workbook workbook)
        {
            Debug.Assert(workbook != null);

            Excel.Worksheet firstws = null;

            // The first worksheet that carries the rootsheet property wins. If none carries it,
            // the first worksheet in enumeration order is returned and becomes the place where
            // properties are read and written.
            foreach (Excel.Worksheet ws in workbook.Worksheets)
            {
                if (GetProperty(ws, ROOTSHEET, false) != null)
                    return ws;

                if (firstws == null)
                {
                    firstws = ws;
                }
            }

            // Asserts that the workbook had at least one worksheet. In release builds an empty
            // collection makes this return null.
            Debug.Assert(firstws != null);

            return firstws;
        }

        internal static Excel.CustomProperty GetProperty(Excel.Workbook wb, string name, bool create)
        {
            return GetProperty(GetRootWorksheet(wb), name, create);
        }

        internal static Excel.CustomProperty GetProperty(Excel.Worksheet worksheet, string name, bool create)
        {
            Debug.Assert(worksheet != null);

            string tname = _NAME(name);

            // Names are compared with InvariantCulture, which is culture-insensitive but
            // case-sensitive, so "ID" and "id" are separate properties.
            foreach (Excel.CustomProperty prop in worksheet.CustomProperties)
                if (prop.Name.Equals(tname, StringComparison.InvariantCulture))
                    return prop;

            if (!create)
                return null;

            // A newly created property starts with an empty value, and SetProperty overwrites it
            // straight after.
            Excel.CustomProperty ret = worksheet.CustomProperties.Add(tname, string.Empty);

            Debug.Assert(ret != null);

            return ret;
        }

        internal static Excel.CustomProperty SetProperty(Excel.Workbook wb, string name, string value)
        {
            return SetProperty(GetRootWorksheet(wb), name, value);
        }

        internal static Excel.CustomProperty SetProperty(Excel.Worksheet worksheet, string name, string value)
        {
            Debug.Assert(worksheet != null);

            Excel.CustomProperty ret = GetProperty(worksheet, name, true);

            Debug.Assert(ret != null);

            ret.Value = value;

            return ret;
        }

        internal static bool DelProperty(Excel.Workbook wb, string name)
        {
            return DelProperty(GetRootWorksheet(wb), name);
        }

        internal static bool DelProperty(Excel.Worksheet worksheet, string name)
        {
            Debug.Assert(worksheet != null);

            Excel.CustomProperty ret = GetProperty(worksheet, name, false);

            // Returns false only when no property with the prefixed name exists, so deleting twice
            // is harmless.
            if (ret == null)
                return false;

            ret.Delete();

            return true;
        }
    }
}
