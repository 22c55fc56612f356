// Excel's side of the ribbon: reads the add-in's ribbon XML and calls its callbacks by name, as Excel does.
using System;
using System.Linq;
using System.Xml.Linq;
using Office = Microsoft.Office.Core;

namespace ExampleHost
{
    /// <summary>
    /// Implements IRibbonUI so the add-in's Ribbon_Load receives it. States are read on every
    /// query, so invalidation has nothing to refresh.
    /// </summary>
    public class RibbonHost : Office.IRibbonUI
    {
        private readonly Office.IRibbonExtensibility _ribbon;
        /// <summary>
        /// Only button and toggleButton elements; ids of other control kinds are unknown to Find.
        /// </summary>
        private readonly XElement[] _controls;

        /// <summary>
        /// Carries only Id, the single member Ribbon1 reads.
        /// </summary>
        private class Control : Office.IRibbonControl
        {
            public string Id { get; set; }
        }

        public RibbonHost(Office.IRibbonExtensibility ribbon)
        {
            _ribbon = ribbon;
            XElement ui = XElement.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            // Matched by local name, so the customUI namespace of the XML does not matter.
            _controls = ui.Descendants().Where(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton").ToArray();
            // Calls the method named by the root's onLoad attribute, such as Ribbon_Load, passing
            // this host as the IRibbonUI.
            Call((string)ui.Attribute("onLoad"), this);
        }

        public int Invalidations { get; private set; }

        public void Invalidate()
        {
            // Only counted, since Enabled and Pressed always ask the add-in afresh.
            Invalidations++;
        }

        public string[] Ids
        {
            get { return _controls.Select(x => (string)x.Attribute("id")).ToArray(); }
        }

        public bool Enabled(string id)
        {
            XElement c = Find(id);
            // A control with no getEnabled attribute is always enabled.
            return c.Attribute("getEnabled") == null || (bool)Call((string)c.Attribute("getEnabled"), new Control { Id = id });
        }

        public bool Pressed(string id)
        {
            XElement c = Find(id);
            // A control with no getPressed attribute never reads as pressed.
            return c.Attribute("getPressed") != null && (bool)Call((string)c.Attribute("getPressed"), new Control { Id = id });
        }

        /// <summary>Clicks the control as a user does; a disabled control takes no click.</summary>
        public bool Click(string id)
        {
            XElement c = Find(id);
            if (!Enabled(id))
                return false;
            if (c.Name.LocalName == "toggleButton")
                Call((string)c.Attribute("onAction"), new Control { Id = id }, !Pressed(id));
            else
                Call((string)c.Attribute("onAction"), new Control { Id = id });
            return true;
        }

        private XElement Find(string id)
        {
            XElement c = _controls.FirstOrDefault(x => (string)x.Attribute("id") == id);
            if (c == null)
                throw new ArgumentException("No ribbon control " + id);
            return c;
        }

        private object Call(string callback, params object[] args)
        {
            try
            {
                // The callback is found as a public method by its name alone; a name with no such
                // method makes GetMethod return null, and the call then throws.
                return _ribbon.GetType().GetMethod(callback).Invoke(_ribbon, args);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Unwrapped so callers see the callback's own exception rather than the reflection
                // wrapper.
                throw e.InnerException;
            }
        }
    }
}
