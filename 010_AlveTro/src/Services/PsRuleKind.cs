/*
 * Kinds of rule; None is zero, so an unset value reads as None.
 */
namespace AlveTro.Services
{
    public enum PsRuleKind
    {
        None,
        Step,
        CustomGroup,
        SkuException,
        ManualEdit,
        GroupInconsistency
    }
}
