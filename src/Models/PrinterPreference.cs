/*
 * Holds one printer's saved settings, matched by SystemName. The default Order of 999 ranks
 * printers that have no position after the numbered ones.
 */
namespace SelectorImpresoras.Models
{
    public class PrinterPreference
    {
        public string SystemName { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public bool Show { get; set; } = true;

        public string Image { get; set; } = "";
		
		public int Order { get; set; } = 999;
    }
}
