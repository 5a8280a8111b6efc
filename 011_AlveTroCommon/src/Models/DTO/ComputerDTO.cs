/*
 * Serializable holder pairing a computer name with a GUID string.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    [Serializable]
    public class ComputerDTO
    {
        public string ComputerName { get; set; }
        public string GUID { get; set; }

    }
}
