/*
 * Root of the saved settings, holding one preference entry per printer.
 */
using System.Collections.Generic;

namespace SelectorImpresoras.Models
{
    public class AppConfig
    {
        public List<PrinterPreference> Printers { get; set; } = new();
    }
}
