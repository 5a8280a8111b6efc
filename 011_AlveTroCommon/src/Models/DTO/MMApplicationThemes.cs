/*
 * Names the active theme and every available theme name; the list starts empty.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class MMApplicationThemes
    {
        public string ActiveThemeName { get; set; }

        public List<string> ApplicationThemeNames { get; set; } = new List<string>();
    }
}
