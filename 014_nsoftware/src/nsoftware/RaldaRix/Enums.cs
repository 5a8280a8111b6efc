using nsoftware.RaldaRix;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace nsoftware.RaldaRix
{
    /// <summary>
    /// Values run from 0 through 23 without gaps and then jump to 99 for cstAuto. Casting any other
    /// int to this type still compiles and runs, because C# does not check that an enum value is
    /// named. Code that switches on this type therefore needs a default branch.
    /// </summary>
    public enum CertStoreTypes
    {
        cstUser = 0,
        cstMachine = 1,
        cstPFXFile = 2,
        cstPFXBlob = 3,
        cstJKSFile = 4,
        cstJKSBlob = 5,
        cstPEMKeyFile = 6,
        cstPEMKeyBlob = 7,
        cstPublicKeyFile = 8,
        cstPublicKeyBlob = 9,
        cstSSHPublicKeyBlob = 10,
        cstP7BFile = 11,
        cstP7BBlob = 12,
        cstSSHPublicKeyFile = 13,
        cstPPKFile = 14,
        cstPPKBlob = 15,
        cstXMLFile = 16,
        cstXMLBlob = 17,
        cstJWKFile = 18,
        cstJWKBlob = 19,
        cstSecurityKey = 20,
        cstBCFKSFile = 21,
        cstBCFKSBlob = 22,
        cstPKCS11 = 23,
        cstAuto = 99
    }

    /// <summary>
    /// fwSOCKS4A is 10, not 4. A check that treats these values as the contiguous range 0 to 3
    /// would reject it, so compare against the named members instead.
    /// </summary>
    public enum FirewallTypes
    {
        fwNone = 0,
        fwTunnel = 1,
        fwSOCKS4 = 2,
        fwSOCKS5 = 3,
        fwSOCKS4A = 10
    }

    /// <summary>
    /// All eight authentication enums in each namespace carry these same numbers, with amCustom set
    /// apart at 99. Converting one to another uses a cast that keeps the number. For example,
    /// SCPSSHAuthModes.amPublicKey cast to SShellSSHAuthModes becomes amPublicKey, because both are
    /// 3.
    /// </summary>
    public enum SCPSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SExecSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SFTPClientSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    /// <summary>
    /// Numbering starts at 1, so default(SFTPFileTypes), which is 0, matches no member. A newly
    /// allocated field or array element of this type holds that unnamed value until it is assigned.
    /// </summary>
    public enum SFTPFileTypes
    {
        sftRegular = 1,
        sftDirectory = 2,
        sftSymLink = 3,
        sftSpecial = 4,
        sftUnknown = 5,
        sftSocket = 6,
        sftCharDevice = 7,
        sftBlockDevice = 8,
        sftFIFO = 9,
        /// <summary>
        /// sftpfBlockDevice is a second name for 8, not a new value. Since two names share 8,
        /// ToString or Enum.GetName on that value may return either name, so compare values rather
        /// than names.
        /// </summary>
        sftpfBlockDevice = sftBlockDevice
    }

    public enum SSHClientSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SSHPlexChannelTypes
    {
        cstSShell = 0,
        cstSExec = 1,
        cstScp = 2,
        cstSftp = 3
    }

    public enum SSHPlexSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SSHReverseTunnelSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SSHTunnelSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SShellSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }
}
namespace nsoftware.@async.RaldaRix
{
    /// <summary>
    /// This namespace repeats the enums above with the same numbers. The @ prefix marks async as an
    /// ordinary identifier in the namespace name.
    /// </summary>
    public enum CertStoreTypes
    {
        cstUser = 0,
        cstMachine = 1,
        cstPFXFile = 2,
        cstPFXBlob = 3,
        cstJKSFile = 4,
        cstJKSBlob = 5,
        cstPEMKeyFile = 6,
        cstPEMKeyBlob = 7,
        cstPublicKeyFile = 8,
        cstPublicKeyBlob = 9,
        cstSSHPublicKeyBlob = 10,
        cstP7BFile = 11,
        cstP7BBlob = 12,
        cstSSHPublicKeyFile = 13,
        cstPPKFile = 14,
        cstPPKBlob = 15,
        cstXMLFile = 16,
        cstXMLBlob = 17,
        cstJWKFile = 18,
        cstJWKBlob = 19,
        cstSecurityKey = 20,
        cstBCFKSFile = 21,
        cstBCFKSBlob = 22,
        cstPKCS11 = 23,
        cstAuto = 99
    }

    public enum FirewallTypes
    {
        fwNone = 0,
        fwTunnel = 1,
        fwSOCKS4 = 2,
        fwSOCKS5 = 3,
        fwSOCKS4A = 10
    }

    public enum SCPSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SExecSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SFTPClientSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    /// <summary>
    /// Here the trailing alias is stFile, a second name for sftRegular (1), where the copy above
    /// aliases sftBlockDevice instead. A value written as stFile compares equal to sftRegular and
    /// may print under either name.
    /// </summary>
    public enum SFTPFileTypes
    {
        sftRegular = 1,
        sftDirectory = 2,
        sftSymLink = 3,
        sftSpecial = 4,
        sftUnknown = 5,
        sftSocket = 6,
        sftCharDevice = 7,
        sftBlockDevice = 8,
        sftFIFO = 9,
        stFile = sftRegular
    }

    public enum SSHClientSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SSHPlexChannelTypes
    {
        /// <summary>
        /// Channel kinds run from 0 through 3 with no gaps. A zero-initialized field of this type
        /// reads as cstSShell, not as an unset value.
        /// </summary>
        cstSShell = 0,
        cstSExec = 1,
        cstScp = 2,
        cstSftp = 3
    }

    public enum SSHPlexSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SSHReverseTunnelSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SSHTunnelSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }

    public enum SShellSSHAuthModes
    {
        amNone = 0,
        amMultiFactor = 1,
        amPassword = 2,
        amPublicKey = 3,
        amKeyboardInteractive = 4,
        amGSSAPIWithMic = 5,
        amGSSAPIKeyex = 6,
        amCustom = 99
    }
}
