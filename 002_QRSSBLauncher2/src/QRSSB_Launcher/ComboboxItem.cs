/*
 * Pairs a shown label with a stored value, and ToString returns the label so lists display it.
 */
using System;

namespace QRSSB_Launcher
{
    public partial class MainWindow
    {
        private class ComboboxItem
        {
            public String Text { get; set; }
            public String Value { get; set; }

            /// <summary>
            /// Returns null when Text was never set.
            /// </summary>
            public override String ToString()
            {
                return Text;
            }
        }
    }
}
