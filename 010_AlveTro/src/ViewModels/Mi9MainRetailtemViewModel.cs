/*
 * Adapts one MainTableViewModel row to a four-way option choice and a future price, and sends each
 * change to the database through the supplied async handler. The constructor reads the starting
 * option from the row's UserM and keeps the row's starting future price so it can be restored
 * later. Choosing an option sets FuturePrice, whose setter writes the row and may save it. The
 * option setter then syncs UserM and UserE5 and may save again. Saves go out as
 * StaticViewModelAction_ExecuteSQLScript records, and requests to raise property changes on the
 * row go out as StaticViewModelAction_RaisePropertyChanged records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    public class Mi9MainRetailtemViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private readonly MainTableViewModel mainViewModel;
        /// <summary>
        /// Receives both the SQL save requests and the row's property-change requests; when it is
        /// null, both are skipped.
        /// </summary>
        private readonly Func<Object, Task> asyncActionHandler;

        /// <summary>
        /// Holds the row's FuturePrice from before InitialSetup sets it to zero. It stays null if
        /// the row had none, so Current and Edit then fall back to 0.
        /// </summary>
        private decimal? originalFuturePrice;
        /// <summary>
        /// Stays 0 (Current) when UserM is blank or is not an integer.
        /// </summary>
        private int initialOptionSelectedIndex;
        private int optionSelectedIndex;

        public List<int> Options { get; set; }

        /// <summary>
        /// Wraps <paramref name="mainViewModel"/>; the handler runs the SQL saves and raises the row's
        /// property changes. The option list holds the four option indexes.
        /// </summary>
        public Mi9MainRetailtemViewModel(MainTableViewModel mainViewModel, Func<Object, Task> asyncActionHandler)
        {
            this.mainViewModel = mainViewModel;
            this.asyncActionHandler = asyncActionHandler;
            Options = [0, 1, 2, 3];
            InitialSetup();
        }

        public int OptionSelectedIndex
        {
            get { return optionSelectedIndex; }
            set
            {
                // Set value
                if (value < 0) return;
                // Choosing the same index again skips the price switch, but the row fields are
                // still synced below and the notifications are still raised.
                if (optionSelectedIndex != value)
                {
                    optionSelectedIndex = value;
                    switch (optionSelectedIndex)
                    {
                        // Current
                        case 0:
                            // Restores the price captured at setup, or 0 if there was none.
                            FuturePrice = originalFuturePrice ?? 0;
                            break;

                        // Discontinued
                        case 1:
                            FuturePrice = 0;
                            break;

                        // Edit
                        case 2:
                            // Uses MemberRetail when it is non-zero, so 12.50 gives 12.50; a null
                            // or 0 MemberRetail falls back to the original price. Because
                            // optionSelectedIndex is already 2, the FuturePrice setter also writes
                            // this value back to MemberRetail.
                            FuturePrice = mainViewModel.MemberRetail is not null
                                       && mainViewModel.MemberRetail != 0
                                        ? mainViewModel.MemberRetail.Value
                                        : originalFuturePrice ?? 0;
                            break;

                        // Promotion
                        case 3:
                            FuturePrice = 0;
                            break;
                    }
                }

                // Update Database
                var changed = false;
                // UserM stores the index as text and UserE5 is Y only for Promotion. These match
                // what UpdateDataBase sends, so the row and the saved tables agree.
                var userMValue = optionSelectedIndex.ToString();
                if (mainViewModel.UserM != userMValue)
                {
                    mainViewModel.UserM = userMValue;
                    changed = true;
                }

                var userE5Value = optionSelectedIndex == 3 ? "Y" : "N";
                if (mainViewModel.UserE5 != userE5Value)
                {
                    mainViewModel.UserE5 = userE5Value;
                    changed = true;
                }

                // After the switch the row already holds the new price, so this differs only when
                // the row's FuturePrice is null, which the getter reads as 0.
                if (mainViewModel.FuturePrice != FuturePrice)
                {
                    mainViewModel.FuturePrice = FuturePrice;
                    changed = true;
                }

                if (changed)
                {
                    UpdateDataBase();
                }

                // Raised on every non-negative set, even when nothing changed.
                asyncActionHandler?.Invoke(new StaticViewModelAction_RaisePropertyChanged(nameof(MainTableViewModel.IsFuturePriceEditable)));
                OnPropertyChanged();
            }
        }

        public decimal FuturePrice
        {
            get => mainViewModel.FuturePrice ?? 0;
            set
            {
                var changed = false;
                // In Edit mode the typed price is also stored as MemberRetail, which the SQL
                // writes only when UserM is 2.
                if (OptionSelectedIndex == 2 && mainViewModel.MemberRetail != value)
                {
                    mainViewModel.MemberRetail = value;
                    changed = true;
                }
                if (mainViewModel.FuturePrice != value)
                {
                    mainViewModel.FuturePrice = value;
                    changed = true;
                }
                if (changed)
                {
                    UpdateDataBase();
                }

                OnPropertyChanged();
                // The direction is computed from FuturePrice, so it is raised again along with it.
                OnPropertyChanged(nameof(FuturePriceChangeDirection));
            }
        }

        public string FuturePriceChangeDirection
        {
            get
            {
                // Zero shows no direction. For example, a future price of 5 against a current
                // price of 4 gives Up, and equal prices give an empty string.
                if (FuturePrice == decimal.Zero)
                {
                    return string.Empty;
                }

                if (FuturePrice > mainViewModel.CurrentPrice)
                {
                    return "Up";
                }
                else if (FuturePrice < mainViewModel.CurrentPrice)
                {
                    return "Down";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the row fields directly instead of through the properties, so no save or
        /// notification runs while the object is being built.
        /// </summary>
        private void InitialSetup()
        {
            // Store original FuturePrice for Edit option
            originalFuturePrice = mainViewModel.FuturePrice;

            // Ensure MemberRetail has a value if FuturePrice is set (for Edit option)
            if (!mainViewModel.MemberRetail.HasValue
                && mainViewModel.FuturePrice.HasValue)
            {
                // Lets Edit start from the existing future price.
                mainViewModel.MemberRetail = mainViewModel.FuturePrice.Value;
            }

            // Initialize FuturePrice on the row itself; the property setter would save the row
            // with the option index not yet read from UserM.
            mainViewModel.FuturePrice ??= 0;

            // Parse UserM to set initial OptionSelectedIndex
            if (!string.IsNullOrWhiteSpace(mainViewModel.UserM)
                && int.TryParse(mainViewModel.UserM, out var userM))
            {
                // The value is not range-checked, so a UserM of 7 gives index 7, which matches no
                // switch case.
                initialOptionSelectedIndex = userM;
            }

            // Set OptionSelectedIndex based on UserM
            optionSelectedIndex = initialOptionSelectedIndex;
        }

        private void UpdateDataBase()
        {
            // The property names match the @Input parameters in the SQL. UserM and UserE5 come
            // from the current index rather than from the row.
            var TableRow = new
            {
                InputSKU = mainViewModel.SKU,
                InputFuturePrice = mainViewModel.FuturePrice,
                InputUserM = OptionSelectedIndex.ToString(),
                InputUserE5 = OptionSelectedIndex == 3 ? "Y" : "N",
                InputMemberRetail = mainViewModel.MemberRetail,
            };

            var UpdateAction = new StaticViewModelAction_ExecuteSQLScript(
                Sql: UpdateMemberRetailSql,
                Param: TableRow,
                CommandTimeout: 200
            );

            // The returned Task is not awaited here.
            asyncActionHandler?.Invoke(UpdateAction);
        }

        /// <summary>
        /// Updates the SKU's row in every table whose name matches StoreGroup%mainTable, running
        /// one dynamic UPDATE per table. The table name goes through QUOTENAME and the values are
        /// passed as sp_executesql parameters. MemberRetail is set only when UserM is '2'.
        /// </summary>
        private static readonly string UpdateMemberRetailSql = @"
DECLARE @tableName NVARCHAR(128);
DECLARE @sql NVARCHAR(MAX);

DECLARE @SKU NVARCHAR(50)          = @InputSKU;
DECLARE @FuturePrice DECIMAL(18,2) = @InputFuturePrice;
DECLARE @UserM NVARCHAR(1)         = @InputUserM;
DECLARE @UserE5 NVARCHAR(1)        = @InputUserE5;
DECLARE @MemberRetail DECIMAL(18,2)= @InputMemberRetail;

DECLARE table_cursor CURSOR FOR
    SELECT name
    FROM sys.tables
    WHERE name LIKE 'StoreGroup%mainTable';

OPEN table_cursor;
FETCH NEXT FROM table_cursor INTO @tableName;

WHILE @@FETCH_STATUS = 0
BEGIN
    -- Always update FuturePrice, UserM, UserE5
    SET @sql = N'
        UPDATE ' + QUOTENAME(@tableName) + N'
        SET FuturePrice  = @FuturePrice,
            UserM        = @UserM,
            UserE5       = @UserE5';

    -- Only update MemberRetail if UserM = 2 (Edit)
    IF @UserM = '2'
        SET @sql = @sql + N',
            MemberRetail = @MemberRetail';

    SET @sql = @sql + N'
        WHERE SKU = @SKU;';

    EXEC sp_executesql 
        @sql,
        N'@SKU NVARCHAR(50),
          @FuturePrice DECIMAL(18,2),
          @UserM NVARCHAR(1),
          @UserE5 NVARCHAR(1),
          @MemberRetail DECIMAL(18,2)',
        @SKU          = @SKU,
        @FuturePrice  = @FuturePrice,
        @UserM        = @UserM,
        @UserE5       = @UserE5,
        @MemberRetail = @MemberRetail;

    FETCH NEXT FROM table_cursor INTO @tableName;
END

CLOSE table_cursor;
DEALLOCATE table_cursor;
";
    }
}
