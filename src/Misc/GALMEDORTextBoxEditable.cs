/*
 * Treats a WPF TextBox as editable exactly when it is not read-only; a null box reads as not
 * editable, and setting editability on null does nothing.
 */
using System.Windows.Controls;

namespace GALMEDOR.Misc
{
    public static class GALMEDORTextBoxEditable
    {
        public static bool IsEditable(this TextBox field)
        {
            if (field == null)
            {
                return false;
            }
                
            return !field.IsReadOnly;
        }

        public static void SetEditable(this TextBox field, bool enabled)
        {
            if (field == null)
            {
                return;
            }
                
            field.IsReadOnly = !enabled;
        }
    }
}
