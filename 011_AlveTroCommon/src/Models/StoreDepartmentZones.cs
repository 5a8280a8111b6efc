/*
 * Wraps an array of Deptzone entries, which stays null until assigned.
 */
namespace AlveTro.Common.Models
{
  public class StoreDepartmentZones
  {
    public Deptzone[] Deptzones { get; set; }
  }

}
