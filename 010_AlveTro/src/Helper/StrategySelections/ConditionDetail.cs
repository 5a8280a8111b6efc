/*
 * Holds one condition's name, text and whether it can be deleted, as a DevExpress POCO view model.
 * Instances come from Create so the generated proxy can raise change notifications for the virtual
 * properties. Delete passes the given item to OnConditionDeleted subscribers, with this object as
 * sender.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.Helper.StrategySelections
{
    [POCOViewModel]
    public class ConditionDetail : ViewModelBase
    {
        public EventHandler<ConditionDetail>? OnConditionDeleted;

        /// <summary>
        /// Protected, so callers go through Create rather than building a plain, non-notifying
        /// instance.
        /// </summary>
        protected ConditionDetail(string conditionName, string text, bool canDelete)
        {
            ConditionName = conditionName;
            Text = text;
            CanDelete = canDelete;
        }

        public virtual bool CanDelete { get; set; }
        public virtual string ConditionName { get; set; }
        public virtual string Text { get; set; }

        public static ConditionDetail Create(string conditionName, string text, bool canDelete)
        {
            return ViewModelSource.Create(() => new ConditionDetail(conditionName, text, canDelete));
        }

        public void Delete(ConditionDetail item)
        {
            // Does nothing when no handler is attached.
            OnConditionDeleted?.Invoke(this, item);
        }
    }
}
