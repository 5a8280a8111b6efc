/*
 * Names one feature category of an application, identified by an integer id.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    public class FeatureCategoryDTO
    {
        public int FeatureCategoryId { get; set; }
        public string ApplicationId { get; set; }
        public string Name { get; set; }
    }
}
