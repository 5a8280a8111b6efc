namespace AlveTro.Common.Models.Entities;
