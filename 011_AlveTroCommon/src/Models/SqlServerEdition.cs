/*
 * Eight SQL Server editions; Unknown is 0, so it is the default value.
 */
namespace AlveTro.Common.Models;

public enum SqlServerEdition
{
    Unknown,
    Express,
    Standard,
    Enterprise,
    Developer,     
    Evaluation,   
    Web,          
    Azure      
}
