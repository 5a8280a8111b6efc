/*
 * Holds the settings of one store database connection and converts them to and from
 * SpruceIxvatecConnectionPOCO, JSON and a named SQL connection string. Both constructors copy the
 * same fields and swallow any exception, so bad input leaves the defaults in place. The Delete and
 * Test methods do no work themselves; they raise events for a parent to handle. StoreIsExcluded
 * checks a store number against the pipe-separated ExcludeStores list.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models;
using AlveTro.DataImport.Abstractions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace AlveTro.ViewModels;

/// <summary>
/// View model for one point-of-sale store connection; it round-trips through
/// SpruceIxvatecConnectionPOCO and JSON, and ConnectionNumber is never part of the saved form.
/// </summary>
public class SpruceIxvatecConnectionViewModel : ViewModelBase, ISpruceIxvatecConnection
{
    public virtual bool Active { get; set; }
    /// <summary>
    /// A null poco leaves every property at its default, including ConnectionNumber at 0, because
    /// ConnectionNumber is set only inside the null check.
    /// </summary>
    protected SpruceIxvatecConnectionViewModel(SpruceIxvatecConnectionPOCO poco, int connectionNumber)
    {
        try
        {
            if (poco != null)
            {
                UseGroupSection = poco.UseGroupSection;
                UseIPAddress = poco.UseIPAddress;
                Domain = poco.Domain;
                IPAddress = poco.IPAddress;
                DatabaseName = poco.DatabaseName;
                Username = poco.Username;
                Password = poco.Password;
                POSStoreNumber = poco.POSStoreNumber;
                Active = poco.Active;
                ConnectionNumber = connectionNumber;
                ExcludeStores = poco.ExcludeStores;
            }
        }
        catch (Exception)
        {

        }
    }
    /// <summary>
    /// Invalid JSON throws inside the try and is swallowed; JSON that reads as null gives a null
    /// poco. In both cases the defaults remain and ConnectionNumber stays 0.
    /// </summary>
    protected SpruceIxvatecConnectionViewModel(string json, int connectionNumber)
    {
        try 
        {
            SpruceIxvatecConnectionPOCO poco = JsonConvert.DeserializeObject<SpruceIxvatecConnectionPOCO>(json);
            if (poco != null)
            {
                UseGroupSection = poco.UseGroupSection;
                UseIPAddress = poco.UseIPAddress;
                Domain = poco.Domain;
                IPAddress = poco.IPAddress;
                DatabaseName = poco.DatabaseName;
                Username = poco.Username;
                Password = poco.Password;
                POSStoreNumber = poco.POSStoreNumber;
                Active = poco.Active;
                ConnectionNumber = connectionNumber;
                ExcludeStores = poco.ExcludeStores;
            }
        }
        catch (Exception)
        {

        }
    }
    /// <summary>
    /// Each read builds a new POCO, so changing the returned object does not change this view
    /// model.
    /// </summary>
    public SpruceIxvatecConnectionPOCO asPOCO
    {
        get
        {
            return new SpruceIxvatecConnectionPOCO()
            {
                UseGroupSection = this.UseGroupSection,
                UseIPAddress = this.UseIPAddress,
                Domain = this.Domain,
                IPAddress = this.IPAddress,
                DatabaseName = this.DatabaseName,
                Username = this.Username,
                Password = this.Password,
                POSStoreNumber = this.POSStoreNumber,
                Active = this.Active,
                ExcludeStores = ExcludeStores
            };
        }
    }
    /// <summary>
    /// Uses IPAddress when UseIPAddress is set and Domain otherwise. It always uses SQL login with
    /// a 30-second timeout and trusts the server certificate. For ConnectionNumber 3 the setting is
    /// named ConnectionString-3.
    /// </summary>
    public RSConnectionStringSetting ToRSConnectionStringSetting
    {
        get
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

            if (UseIPAddress)
            {
                builder.DataSource = IPAddress;
            }
            else
            {
                builder.DataSource = Domain;
            }
            builder.InitialCatalog = DatabaseName;
            builder.UserID = Username;
            builder.Password = Password;
            builder.ConnectTimeout = 30;
            builder.TrustServerCertificate = true;

            return new RSConnectionStringSetting
            {
                Name = $"ConnectionString-{ConnectionNumber}",
                ConnectionString = builder.ConnectionString
            };
        }
    }

    public void BtnSpruceIxvatecMaxDelete()
    {
        // The sender is null and this instance is the event argument, so handlers must identify
        // the connection from the argument.
        OnDeleteButtonClicked?.Invoke(null, this);
    }
    public void BtnSpruceIxvatecMaxTest()
    {
        OnTestButtonClicked?.Invoke(null, this);
    }
    public virtual int ConnectionNumber { get; set; }

    public virtual string Header
    {
        // For example, ConnectionNumber 2 gives "Connection 2".
        get { return $"Connection {ConnectionNumber}"; }
    }

    public virtual bool UseGroupSection { get; set; }
    public virtual bool UseIPAddress { get; set; }
    public virtual string Domain { get; set; } = string.Empty;
    public virtual string IPAddress { get; set; } = string.Empty;
    public virtual string DatabaseName { get; set; } = string.Empty;

    public virtual string Username { get; set; } = string.Empty;
    public virtual string Password { get; set; } = string.Empty;
    public virtual string POSStoreNumber { get; set; } = string.Empty;
    public virtual string ExcludeStores { get; set; } = string.Empty;

    #region Events

    public event EventHandler<SpruceIxvatecConnectionViewModel> OnDeleteButtonClicked;
    public event EventHandler<SpruceIxvatecConnectionViewModel> OnTestButtonClicked;

    public static SpruceIxvatecConnectionViewModel Create(string json, int connectionNumber)
    {
        return ViewModelSource.Create(() => new SpruceIxvatecConnectionViewModel(json, connectionNumber));
    }
    public static SpruceIxvatecConnectionViewModel Create(SpruceIxvatecConnectionPOCO poco, int connectionNumber)
    {
        return ViewModelSource.Create(() => new SpruceIxvatecConnectionViewModel(poco, connectionNumber));
    }
    public string asJSON()
    {
        return JsonConvert.SerializeObject(this.asPOCO);
    }
    /// <summary>
    /// Matching is exact and case-sensitive, with no trimming. With ExcludeStores "12|15", the
    /// store "15" returns true but " 15" returns false. A value without a pipe must equal the whole
    /// string. A null or empty list never excludes anything.
    /// </summary>
    public virtual bool StoreIsExcluded(string storeNumber)
    {
        if(!String.IsNullOrEmpty(ExcludeStores))
        {
            
            if (ExcludeStores.Contains('|'))
            {
                string[] numbers = ExcludeStores.Split('|');
                foreach (string number in numbers)
                {
                    if (number.Equals(storeNumber))
                    {
                        return true;
                    }
                }
            }
            else
            {
                return ExcludeStores.Equals(storeNumber);
            }
        }
        return false;
    }
    #endregion Events
}
