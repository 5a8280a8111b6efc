/*
 * Rounds a price up to the next step of a fixed increment, counted from a base price, and also
 * supplies the same rule as a SQL Server scalar function.
 */
namespace AlveTro.Helper
{
    public static class RoundingHelper
    {
        public static decimal RoundPriceToIncrement(decimal price, decimal increment, decimal forPriceAbove = 0)
        {
            // For price 2.03, increment 0.25 and forPriceAbove 1.00: (1.03 / 0.25) = 4.12, the
            // ceiling is 5, and 5 * 0.25 + 1.00 = 2.25. A zero increment throws
            // DivideByZeroException.
            var fin = (Math.Ceiling((price - forPriceAbove) / increment) * increment) + forPriceAbove;
            // A price below the base rounds to a value at or under it and is raised to the base:
            // 0.50 with base 1.00 returns 1.00.
            return fin >= forPriceAbove ? fin : forPriceAbove;
        }

        public static string RoundPriceToIncrementSqlFunction()
        {
            // CREATE FUNCTION must run as the only statement in its batch, so this text is meant
            // to be executed on its own.
            return @"CREATE FUNCTION round_price(@price DECIMAL(18,3), @increment DECIMAL(18,3), @forPriceAbove DECIMAL(18,3))
RETURNS DECIMAL(18,3)
AS
BEGIN
    -- Round the price up to the nearest increment
    DECLARE @rounded_price DECIMAL(18,3) = CEILING((@price - @forPriceAbove) / @increment) * @increment + @forPriceAbove;

    -- If the rounded price is less than the minimum price, return the minimum price
    RETURN CASE
        WHEN @rounded_price < @forPriceAbove THEN @forPriceAbove
        ELSE @rounded_price
    END;
END;";
        }
    }
}
