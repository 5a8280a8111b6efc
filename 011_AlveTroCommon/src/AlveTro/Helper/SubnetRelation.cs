namespace AlveTro.Helper
{
    /// <summary>
    /// Subnet relationship between the server and detected client network
    /// </summary>
    public enum SubnetRelation
    {
        /// <summary>
        /// SameSubnet, not Unknown, is the default value, so an unset relation reads as same
        /// subnet.
        /// </summary>
        SameSubnet,
        DifferentSubnet,
        ServerIsPublic,
        Unknown
    }
}
