/*
 * Returns included entity names, overall or for one vendor and POS type pair.
 */
using System.Collections.Generic;


namespace AlveTro.Data
{
    public interface ISchemaConfig
    {
        HashSet<string> GetIncludedEntities();
        HashSet<string> GetIncludedEntities(string vendorType, string posType);

    }

}
