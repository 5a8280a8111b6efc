/*
 * Keeps the T-SQL source of helper functions as SqlFunctionDetail records, each pairing a function
 * name with its CREATE FUNCTION script. SqlFunctionInfo describes a function found in a database.
 * The scripts cover price impact, margin, variance, date parsing, increment rounding, a
 * twelve-period sum and a configuration checksum. CalculateFuturePriceMargin calls
 * CalculateMargin, so a change to the margin formula reaches both. CalculateConfigChecksum joins
 * one scheme's ROUNDING rows from GlobalFileConfig as semicolon-separated Key:Value pairs sorted
 * by Key then Value. It hashes that NVARCHAR (UTF-16) text with SHA2_256 into 64 hex digits
 * without 0x, and returns an empty string when no row matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AlveTro.Common.Models;

/// <summary>
/// CalculateImpact returns 0 when any input is NULL or 0, and otherwise (future − current) ×
/// last-12, so current 10, future 12 and last-12 100 give 200. CalculateMargin returns 1 − cost ÷
/// (price ÷ taxRate), treating a NULL cost as 0 and a NULL taxRate as 1; price 10 and cost 6 give
/// 0.4000. A price of 0 or NULL gives 0.9900, and a taxRate of 0 makes the divisor NULL, so the
/// margin is NULL. CalculateFuturePriceMargin passes it the future price when that is non-zero, and
/// otherwise the current price. CalculateHistoryImpact is (future − current) × qty, so future 5.50,
/// current 5.00 and qty 40 give 20.00.
/// </summary>
public static class SqlFunctions
{
        /// <summary>
        /// Expression-bodied, so each read builds a fresh list. GetIncrementRoundedValue floors to
        /// a multiple of the increment for method 1 and ceils for method 2. Method 0 takes the
        /// nearer multiple, with ties going down, and any other method leaves NULL. It then adds
        /// plusMinus increments and replaces a 0 result with defaultValue, or with the input when
        /// defaultValue is 0. For 12.37 with increment 0.25, method 0 picks 12.25 over 12.50 (0.12
        /// ≤ 0.13), and a plusMinus of 1 gives 12.50. An increment of 0 raises a divide-by-zero
        /// error. CalculateVariance gives (to − from) ÷ from, so 10 to 12 gives 0.2000.
        /// </summary>
        public static List<SqlFunctionDetail> SqlFunctionDetails => new()
        { 
            new("CalculateImpact",
                        """

                        CREATE FUNCTION dbo.CalculateImpact
                        (
                            @CurrentValue DECIMAL(18, 2),
                            @FutureValue  DECIMAL(18, 2),
                            @Last12MonthsValue DECIMAL(18, 2)
                        )
                        RETURNS DECIMAL(18, 2)
                        AS
                        BEGIN
                            DECLARE @Impact DECIMAL(18, 2);

                            IF @CurrentValue IS NULL OR @FutureValue IS NULL OR @Last12MonthsValue IS NULL
                                OR @CurrentValue = 0 OR @FutureValue = 0 OR @Last12MonthsValue = 0
                                SET @Impact = 0;
                            ELSE
                                SET @Impact = (@FutureValue - @CurrentValue) * @Last12MonthsValue;

                            RETURN @Impact;
                        END;
            """),
            new("CalculateMargin",
                        """

                        CREATE FUNCTION dbo.CalculateMargin
                        (
                            @Price   DECIMAL(18, 2),
                            @Cost    DECIMAL(18, 2),
                            @TaxRate DECIMAL(18, 4) = 1
                        )
                        RETURNS DECIMAL(18, 4)
                        AS
                        BEGIN
                            DECLARE @Margin DECIMAL(18, 4);

                            IF (COALESCE(@Price, 0) <> 0)
                            BEGIN
                                SET @Margin =
                                    1 - (ISNULL(@Cost, 0) /
                                         (COALESCE(@Price, 0) / NULLIF(ISNULL(@TaxRate, 1), 0)));
                            END
                            ELSE
                            BEGIN
                                SET @Margin = 0.9900;
                            END

                            RETURN @Margin;
                        END;
            """),
             new("CalculateFuturePriceMargin",
                         """

            CREATE FUNCTION dbo.CalculateFuturePriceMargin
            (
                @CurrentPrice DECIMAL(18, 2),
                @FuturePrice  DECIMAL(18, 2),
                @Cost         DECIMAL(18, 2),
                @TaxRate      DECIMAL(18, 4) = 1
            )
            RETURNS DECIMAL(18, 4)
            AS
            BEGIN
                DECLARE @EffectivePrice DECIMAL(18, 2);

                -- Choose FuturePrice if it exists, otherwise CurrentPrice
                IF (COALESCE(@FuturePrice, 0) <> 0)
                    SET @EffectivePrice = @FuturePrice;
                ELSE
                    SET @EffectivePrice = @CurrentPrice;

                -- Call the existing CalculateMargin function
                RETURN dbo.CalculateMargin(@EffectivePrice, @Cost, @TaxRate);
            END;
            """),
             new("CalculateVariance",
                         """

                        CREATE FUNCTION dbo.CalculateVariance
                        (
                            @FromPrice DECIMAL(18, 2),
                            @ToPrice   DECIMAL(18, 2)
                        )
                        RETURNS DECIMAL(18, 4)
                        AS
                        BEGIN
                            DECLARE @Variance DECIMAL(18, 4);

                            IF (COALESCE(@FromPrice, 0) <> 0)
                            BEGIN
                                SET @Variance =
                                    (CONVERT(DECIMAL(18,4), @ToPrice) - CONVERT(DECIMAL(18,4), @FromPrice))
                                    / CONVERT(DECIMAL(18,4), @FromPrice);
                            END
                            ELSE
                            BEGIN
                                SET @Variance = 0.0000;
                            END

                            RETURN @Variance;
                        END;
            """)
            ,
             new("CalculatePercentVariance",
                        """

            CREATE FUNCTION dbo.CalculatePercentVariance
            (
                @FromValue DECIMAL(18, 2),
                @ToValue   DECIMAL(18, 2)
            )
            RETURNS DECIMAL(18, 4)
            AS
            BEGIN
                DECLARE @PercentVariance DECIMAL(18, 4);

                IF (COALESCE(@FromValue, 0) <> 0 AND COALESCE(@ToValue, 0) <> 0)
                BEGIN
                    SET @PercentVariance =
                        ((CONVERT(DECIMAL(18,4), @ToValue) - CONVERT(DECIMAL(18,4), @FromValue))
                         / CONVERT(DECIMAL(18,4), @FromValue)) * 100;
                END
                ELSE
                BEGIN
                    SET @PercentVariance = 0.0000;
                END

                RETURN @PercentVariance;
            END;
            """)
            ,
             new("SafeDate",
                        """

                        CREATE FUNCTION dbo.SafeDate
                        (
                            @Input NVARCHAR(50)
                        )
                        RETURNS DATE
                        AS
                        BEGIN
                            DECLARE @Result DATE;

                            IF ISDATE(@Input) = 1
                                SET @Result = CONVERT(DATE, @Input);
                            ELSE
                                SET @Result = CONVERT(DATE, '2000-01-01');

                            RETURN @Result;
                        END;
        """)
            ,
             new("CalculateMarginPercentString",
                         """

                        CREATE FUNCTION dbo.CalculateMarginPercentString
                        (
                            @Price DECIMAL(18, 2),
                            @Cost  DECIMAL(18, 2),
                            @TaxRate DECIMAL(18, 4) = 1
                        )
                        RETURNS NVARCHAR(10)
                        AS
                        BEGIN
                            DECLARE @Result NVARCHAR(10);

                            IF (COALESCE(@Price, 0) <> 0 AND COALESCE(@Cost, 0) <> 0)
                            BEGIN
                                SET @Result = CONVERT(NVARCHAR(10),
                                             ROUND(((1 - (@Cost / (@Price / NULLIF(@TaxRate,0)))) * 100), 0));
                            END
                            ELSE
                            BEGIN
                                SET @Result = '0';
                            END

                            RETURN @Result;
                        END;
        """)
            ,
             new("GetIncrementRoundedValue",
                         """

                        CREATE FUNCTION dbo.GetIncrementRoundedValue
                        (
                            @Value DECIMAL(18, 2),
                            @Increment DECIMAL(18, 2),
                            @RoundingMethod INT,
                            @PlusMinus INT = 0,
                            @DefaultValue DECIMAL(18, 2) = 0
                        )
                        RETURNS DECIMAL(18, 2)
                        AS
                        BEGIN
                            DECLARE @Result DECIMAL(18, 2);
                            DECLARE @FloorValue DECIMAL(18, 2) = FLOOR(@Value / @Increment) * @Increment;
                            DECLARE @CeilingValue DECIMAL(18, 2) = CEILING(@Value / @Increment) * @Increment;

                            -- Determine initial rounding based on @RoundingMethod
                            IF @RoundingMethod = 1 -- Rounding Down (Floor)
                            BEGIN
                                SET @Result = @FloorValue;
                            END
                            ELSE IF @RoundingMethod = 2  -- Rounding Up (Ceiling)
                            BEGIN
                                SET @Result = @CeilingValue;
                            END
                            ELSE IF @RoundingMethod = 0 -- Standard (Nearest)
                            BEGIN
                                DECLARE @FromFloor DECIMAL(18, 2) = @Value - @FloorValue;
                                DECLARE @FromCeiling DECIMAL(18, 2) = @CeilingValue - @Value;
                    
                                IF @FromFloor <= @FromCeiling
                                BEGIN
                                    SET @Result = @FloorValue;
                                END
                                ELSE
                                BEGIN
                                    SET @Result = @CeilingValue;
                                END
                            END
                
                            -- Adjust the result by the specified number of increments
                            SET @Result = @Result + (@PlusMinus * @Increment);

                            IF @Result = 0 
                            BEGIN
                                SET @Result = CASE WHEN @DefaultValue = 0 THEN @Value ELSE @DefaultValue END;
                            END
                
                            RETURN @Result;
                        END;
            """)
            ,
            // LAST-12 = SUM(H1..H12)
            new("CalculateLast12",
            """

            CREATE FUNCTION dbo.CalculateLast12
            (
                @H1  DECIMAL(18, 2), @H2  DECIMAL(18, 2), @H3  DECIMAL(18, 2), @H4  DECIMAL(18, 2),
                @H5  DECIMAL(18, 2), @H6  DECIMAL(18, 2), @H7  DECIMAL(18, 2), @H8  DECIMAL(18, 2),
                @H9  DECIMAL(18, 2), @H10 DECIMAL(18, 2), @H11 DECIMAL(18, 2), @H12 DECIMAL(18, 2)
            )
            RETURNS DECIMAL(18, 2)
            AS
            BEGIN
                RETURN ISNULL(@H1,0) + ISNULL(@H2,0) + ISNULL(@H3,0) + ISNULL(@H4,0) +
                       ISNULL(@H5,0) + ISNULL(@H6,0) + ISNULL(@H7,0) + ISNULL(@H8,0) +
                       ISNULL(@H9,0) + ISNULL(@H10,0) + ISNULL(@H11,0) + ISNULL(@H12,0);
            END;
            """),

            // Need x history = (FuturePrice - CurrentPrice) * HistoryQty
            new("CalculateHistoryImpact",
            """

            CREATE FUNCTION dbo.CalculateHistoryImpact
            (
                @FuturePrice  DECIMAL(18, 2),
                @CurrentPrice DECIMAL(18, 2),
                @HistoryQty   DECIMAL(18, 2)
            )
            RETURNS DECIMAL(18, 2)
            AS
            BEGIN
                RETURN CASE 
                           WHEN ISNULL(@HistoryQty, 0) = 0 OR @FuturePrice = @CurrentPrice
                               THEN 0
                           ELSE (@FuturePrice - @CurrentPrice) * @HistoryQty
                       END;
            END;
            """),

            new("CalculateConfigChecksum",
            """

            CREATE FUNCTION dbo.CalculateConfigChecksum
            (
                @SchemeName NVARCHAR(255)
            )
            RETURNS NVARCHAR(64)
            AS
            BEGIN
                DECLARE @ConfigString NVARCHAR(MAX);
                DECLARE @Checksum NVARCHAR(64);

                -- Build concatenated string from config records (ordered for consistency)
                SELECT @ConfigString = STRING_AGG(
                    CONCAT([Key], ':', [Value]), 
                    ';'
                ) WITHIN GROUP (ORDER BY [Key], [Value])
                FROM GlobalFileConfig
                WHERE [Section] = 'ROUNDING' 
                  AND [Name] = @SchemeName;

                -- Calculate hash (using HASHBYTES for SQL Server 2016+)
                IF @ConfigString IS NOT NULL
                BEGIN
                    SET @Checksum = CONVERT(NVARCHAR(64), HASHBYTES('SHA2_256', @ConfigString), 2);
                END
                ELSE
                BEGIN
                    SET @Checksum = '';
                END

                RETURN @Checksum;
            END;
            """)
        };

}

/// <summary>
/// Describes a function as it exists in a database, parallel to SqlFunctionDetail: SchemaName and
/// FunctionName match its name fields, and Definition holds stored text where SqlFunctionDetail
/// holds a Script. The string fields start empty rather than null, and the DateTime fields stay
/// DateTime.MinValue until set.
/// </summary>
public class SqlFunctionInfo
{
    public string SchemaName { get; set; } = "";
    public string FunctionName { get; set; } = "";
    public string Definition { get; set; } = "";
    public DateTime CreateDate { get; set; }
    public DateTime ModifyDate { get; set; }
}
/// <summary>
/// A positional record, so it has value equality and init-only properties. Every entry in
/// SqlFunctionDetails passes only a name and a script, which leaves MaxDaysAge null and SchemaName
/// "dbo". Each FunctionName there equals the name after CREATE FUNCTION dbo. in its own script, but
/// nothing enforces that.
/// </summary>
public record SqlFunctionDetail(string FunctionName, string Script, int? MaxDaysAge = null, string SchemaName = "dbo");
