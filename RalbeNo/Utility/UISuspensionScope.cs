using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using System.Diagnostics;

namespace RalbeNo.Utility
{
    // Temporarily suspends Excel's UI to enhance the performance of the region
    // being managed by a using() block.
    public class UISuspensionScope : IDisposable
    {
        // *** FIELDS ***

        private bool _enableEvents;
        /// <summary>
        /// Values saved on the first Disable and restored by Enable.
        /// </summary>
        private bool _screenUpdating;
        /// <summary>
        /// Works as an on/off flag, not a nesting count: a second Disable is a no-op and one Enable
        /// restores everything.
        /// </summary>
        private int _innerCounter = 0;
        private Excel.Application _application = null;

        // *** IMPLEMENTATION ***

        /// <summary>
        /// Constructor
        /// </summary>
        public UISuspensionScope(Excel.Application application)
        {
            System.Diagnostics.Debug.Assert(application != null);
            _application = application;
            // Suspension starts as soon as the scope is built; disposing restores the saved
            // settings.
            Disable();
        }


        // Dispose Pattern.
        private bool disposed = false;

        public bool Disable()
        {
            // After disposal the scope cannot suspend again.
            if (disposed)
            {
                return false;
            }
            if (_innerCounter > 0)
                return true;
            if (_innerCounter == 0)
            {
                _innerCounter = 1;
                // The prior values are saved so that Enable restores what the user had rather than
                // forcing true.
                _enableEvents = _application.EnableEvents;
                _application.EnableEvents = false;

                _screenUpdating = _application.ScreenUpdating;
                _application.ScreenUpdating = false;

            }
            return true;
        }
        public bool Enable()
        {
            // Enable without an active Disable leaves the application untouched.
            if (_innerCounter == 0)
                return true;
            _application.EnableEvents = _enableEvents;
            _application.ScreenUpdating = _screenUpdating;
            _innerCounter = 0;
            return true;
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    // Enable touches the Excel application, so the finalizer thread does not call it.
                    Enable();
                }

                // Call the appropriate methods to clean up 
                // unmanaged resources here.
                // If disposing is false, 
                // only the following code is executed.
                
                // Note disposing has been done.
                disposed = true;

            }
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~UISuspensionScope()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
    }
}
