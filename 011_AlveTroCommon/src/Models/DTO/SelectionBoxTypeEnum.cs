/*
 * Eleven selection box kinds, declared in alphabetical order and valued 0 to 10.
 */
namespace AlveTro.Common.Models.DTO;

public enum SelectionBoxTypeEnum
{
    CurrentMargin,
    CurrentPrice,
    FutureMargin,
    FuturePrice,
    Impact,
    Last12,
    LastPriceChangeDate,
    OnHand,
    Standard,
    StoreCost,
    Variance
}
