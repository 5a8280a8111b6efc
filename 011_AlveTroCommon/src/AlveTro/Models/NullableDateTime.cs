/*
 * Wraps an optional DateTime in a reference type; Value is null when nothing is set.
 */
using System;

namespace AlveTro.Models.EpicorCompass
{
    public class NullableDateTime
    {
        public DateTime? Value { get; set; }
    }
}
