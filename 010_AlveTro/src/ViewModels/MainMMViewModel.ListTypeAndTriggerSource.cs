/*
 * Declares two private nested helpers for the view model: an enum of main-table list kinds and a
 * static class of string constants naming strategy trigger sources.
 */
using System;
using DevExpress.Mvvm;
using AlveTro.Services;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        private enum MainTableListTypeEnum
        {
            Normal,
            QuickFind,
            SkuLevelExceptions,
            CustomGroups,
            BatchSkus,
            StoreGroupSkuLookup,
            SybefenCriticalPricing,
            StrategyStepAffected,
            NewProductItems,
            /// <summary>
            /// Default is an alias with the same underlying value as Normal, so the two compare
            /// equal and default(MainTableListTypeEnum) is Normal.
            /// </summary>
            Default = Normal
        }

        /// <summary>
        /// These are const strings, so their values are compiled into each use.
        /// </summary>
        private static class StrategyTriggerSource
        {
            internal const string Menu = "Menu";

            internal const string AiReviewPrompt = "AiReviewPrompt";

            internal const string Headless = "Headless";

            internal const string Compare = "Compare";

            internal const string Parity = "Parity";

            internal const string ScheduledDataUpdate = "ScheduledDataUpdate";

            internal const string Unattributed = "Unattributed";
        }
    }
}
