/*
 * Holds a SQL connection string split into separate settings, each backed by a private field.
 * Every setter raises change notification for its own name and for ConnectionString, so bindings
 * to the combined string refresh on any edit. Reading ConnectionString rebuilds the string from
 * the fields; setting it parses a string and assigns the fields through their setters. A string
 * that fails to parse is recorded in Exception, which ValidModel reports.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Microsoft.Data.SqlClient;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class SqlConnectionStringBuilderViewModel : ViewModelBase
{
    #region Constructors
    protected SqlConnectionStringBuilderViewModel(string connectionString)
    {
        // The empty builder's string is assigned first, so the fields hold defaults before the
        // supplied string is parsed. A malformed string throws in the builder before any field
        // changes, leaving those defaults in place and setting Exception.
        var builder = new SqlConnectionStringBuilder();
        ConnectionString = builder.ConnectionString;
        try
        {
            ConnectionString = connectionString;
        }
        catch (Exception ex)
        {
            Exception = ex;
        }
    }
    public static SqlConnectionStringBuilderViewModel Create(string connectionString)
    {
        return ViewModelSource.Create(() => new SqlConnectionStringBuilderViewModel(connectionString));
    }
    #endregion Constructors
    #region Public Properties
    public virtual bool IntegratedSecurity
    {
        get { return this.integratedSecurity; }
        set
        {
            this.integratedSecurity = value;
            base.RaisePropertiesChanged("IntegratedSecurity", "ConnectionString");
        }
    }

    public virtual bool PersistSecurityInfo
    {
        get { return this.persistSecurityInfo; }
        set
        {
            this.persistSecurityInfo = value;
            base.RaisePropertiesChanged("PersistSecurityInfo", "ConnectionString");
        }
    }

    public virtual bool MultipleActiveResultSets
    {
        get { return this.multipleActiveResultSets; }
        set
        {
            this.multipleActiveResultSets = value;
            base.RaisePropertiesChanged("MultipleActiveResultSets", "ConnectionString");
        }
    }

    public virtual bool TrustServerCertificate
    {
        get { return this.trustServerCertificate; }
        set
        {
            this.trustServerCertificate = value;
            base.RaisePropertiesChanged("TrustServerCertificate", "ConnectionString");
        }
    }

    public virtual string UserID
    {
        get { return this.userID; }
        set
        {
            this.userID = value;
            base.RaisePropertiesChanged("UserID", "ConnectionString");
        }
    }

    public virtual string Password
    {
        get { return this.password; }
        set
        {
            this.password = value;
            base.RaisePropertiesChanged("Password", "ConnectionString");
        }
    }

    public virtual string InitialCatalog
    {
        get { return this.initialCatalog; }
        set
        {
            this.initialCatalog = value;
            base.RaisePropertiesChanged("InitialCatalog", "ConnectionString");
        }
    }

    public virtual string DataSource
    {
        get { return this.dataSource; }
        set
        {
            this.dataSource = value;
            base.RaisePropertiesChanged("DataSource", "ConnectionString");
        }
    }
    public virtual string ConnectionString
    {
        get
        {
            // Flags are added only when true; when false they are left out and the builder's false
            // default applies.
            var builder = new SqlConnectionStringBuilder();

            builder.DataSource = this.DataSource;
            builder.InitialCatalog = this.InitialCatalog;
            // Only add the connect timeout if a value was provided
            if (ConnectTimeout != 0)
                builder.ConnectTimeout = ConnectTimeout;
            // Add UserName and Password if integrated security is false
            if (!(this.IntegratedSecurity))
            {
                builder.UserID = this.UserID;
                builder.Password = this.Password;
            }
            else
                builder.IntegratedSecurity = true;

            if (this.MultipleActiveResultSets == true)
                builder.MultipleActiveResultSets = true;

            // Persist security info if specified
            if (this.PersistSecurityInfo == true)
                builder.PersistSecurityInfo = true;

            // Trust the SSL certifcate if specified
            if (this.TrustServerCertificate == true)
                builder.TrustServerCertificate = true;

            return builder.ConnectionString;   // Gets built by the code above
        }
        // Each assignment below raises its own notifications, so one set raises many change events
        // before the final one.
        set
        {
            var builder = new SqlConnectionStringBuilder(value);

            DataSource = builder.DataSource;
            InitialCatalog = builder.InitialCatalog;
            // Always set to true, whatever the parsed string holds;
            // "MultipleActiveResultSets=False" still comes out true.
            MultipleActiveResultSets = true;
            TrustServerCertificate = builder.TrustServerCertificate;
            ConnectTimeout = builder.ConnectTimeout;
            PersistSecurityInfo = builder.PersistSecurityInfo;
            IntegratedSecurity = builder.IntegratedSecurity;

            // With integrated security, any user and password in the string are dropped, so the
            // rebuilt string holds neither.
            if (!IntegratedSecurity)
            {
                UserID = builder.UserID;
                Password = builder.Password;
            }
            else
            {
                // Clear the fields as we are using Integrated Security
                UserID = string.Empty;
                Password = string.Empty;
            }

            // Raise an INPC event to notify the upper layers
            base.RaisePropertiesChanged("ConnectionString");
        }
    }

    public virtual int ConnectTimeout
    {
        get { return this.connectTimeout; }
        set
        {
            this.connectTimeout = value;
            base.RaisePropertiesChanged("ConnectTimeout", "ConnectionString");
        }
    }
    #endregion Public Properties
    #region Public Methods
    /// <summary>
    /// True only while Exception is null; it goes false once the constructor records a parse
    /// failure.
    /// </summary>
    public virtual bool ValidModel { get { return this.Exception == null; } }
    public virtual Exception Exception { get; set; }
    #endregion PublicMethods
    private bool integratedSecurity;
    private bool persistSecurityInfo;
    private bool multipleActiveResultSets;
    private bool trustServerCertificate;
    private string userID = string.Empty;
    private string password = string.Empty;
    private string initialCatalog = string.Empty;
    private string dataSource = string.Empty;
    private int connectTimeout;
}
