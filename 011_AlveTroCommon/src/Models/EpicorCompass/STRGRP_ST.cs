/*
 * A group row shape with a sort key, a nullable long sequence, group text and a store held as one
 * char.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class STRGRP_ST
    {
        public string? SortKey { get; set; }

        public long? Sequence { get; set; }

        public string? Group { get; set; }

        public string? GroupName { get; set; }

        /// <summary>
        /// A char holds a single UTF-16 unit, so a longer store code cannot fit, and an unset value
        /// is '\0'.
        /// </summary>
        public char Store { get; set; }
    }
}
