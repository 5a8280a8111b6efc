/*
 * Declares a Propello model type whose constructor takes a mainTable argument.
 */
using AlveTro.Common.Models.EntitiesOld;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Models.Propello;

public class AlternatPricesImport
{
    public AlternatPricesImport(mainTable mainTable)
    {
        
    }
}
