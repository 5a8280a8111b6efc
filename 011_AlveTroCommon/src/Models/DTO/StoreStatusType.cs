/*
 * Four store statuses, Open through Duplicate, take the implicit values 0 to 3.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.DTO;

public enum StoreStatusType
{
    Open,
    Closed,
    Other,
    Duplicate
}
