/*
 * Presents a native SFTP attribute record as SFTPFileAttributes, a property bag for a file's
 * times, ownership, permissions, type and size. Each getter or setter calls one accessor on the
 * wrapped object and rethrows EngineException as RaldaRixException. Nothing is cached, so reads
 * reflect the native object's current state. Each time is split into a long value and a separate
 * int Nanos part, each with its own accessor. Clone copies the native record, Dispose releases it,
 * and the two IPropertyDescriber methods defer to it when it implements that interface.
 */
using System;

using ScpIO;
using AeadCiphers;

using System.ComponentModel;

namespace nsoftware.RaldaRix {
    /// <summary>
    /// Wraps a native attribute object. Every property goes straight to it, and engine errors
    /// become RaldaRixException.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))] public class SFTPFileAttributes : System.ICloneable, System.IDisposable, IPropertyDescriber {
        #region Runtime

        /// <summary>
        /// Set by the constructor and cleared by Dispose. After that, property access raises
        /// NullReferenceException, which is not an EngineException, so it escapes the catch blocks
        /// unconverted.
        /// </summary>
        private SftpAttributes obj;

        internal SFTPFileAttributes(SftpAttributes obj) {
            this.obj = obj;
        }

        internal SftpAttributes Unwrap() {
            return obj;
        }

        #endregion

        #region Properties
        /// <summary>
        /// DefaultValue attributes in this class only guide designers and serializers; they set
        /// nothing on the native object.
        /// </summary>
        [DefaultValue(0)]
        public long AccessTime {
            get {
                try {
                    return obj.GetAccessTime();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            // The value goes to the native object as given, with no range check here.
            set {
                try {
                    obj.SetAccessTime(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// The fractional part has its own accessor, apart from AccessTime, so a full time update
        /// takes two sets; the same split holds for the other two times.
        /// </summary>
        [DefaultValue(0)]
        public int AccessTimeNanos {
            get {
                try {
                    return obj.GetAccessTimeSubsecond();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetAccessTimeSubsecond(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// ACL text is passed through unparsed; any format checking rests on the native object.
        /// </summary>
        [DefaultValue("")]
        public String ACL {
            get {
                try {
                    return obj.GetAclText();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetAclText(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// Getter only, like Size, LinkCount, IsDir, IsSymlink, FileType and UntranslatedName;
        /// these values cannot be changed through this wrapper.
        /// </summary>
        [DefaultValue(0)]
        public long AllocationSize {
            get {
                try {
                    return obj.GetAllocation();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int AttributeBits {
            get {
                try {
                    return obj.GetUserId();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int AttributeBitsValid {
            get {
                try {
                    return obj.GetGroupId();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public long CreationTime {
            get {
                try {
                    return obj.GetModifyTime();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetModifyTime(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int CreationTimeNanos {
            get {
                try {
                    return obj.GetModifyTimeSubsecond();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetModifyTimeSubsecond(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// Only a designer default; the property reports whatever the native object returns.
        /// </summary>
        [DefaultValue(SFTPFileTypes.sftpfBlockDevice)]
        public SFTPFileTypes FileType {
            get {
                try {
                    // The cast from int never throws; a number with no named SFTPFileTypes member
                    // gives an unnamed enum value, so callers switching on FileType need a default
                    // branch.
                    return (SFTPFileTypes)obj.GetVersion();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int Flags {
            get {
                try {
                    return obj.GetFlags();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetFlags(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// Names travel as strings in both directions; no trimming or checking is done here, and an
        /// empty string is only the designer default.
        /// </summary>
        [DefaultValue("")]
        public String GroupId {
            get {
                try {
                    return obj.GetGroupName();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetGroupName(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// IsDir, IsSymlink and FileType are separate reads, and nothing here keeps them consistent
        /// with each other.
        /// </summary>
        [DefaultValue(false)]
        public Boolean IsDir {
            get {
                try {
                    return obj.GetIsDirectory();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(false)]
        public Boolean IsSymlink {
            get {
                try {
                    return obj.GetIsSymlink();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int LinkCount {
            get {
                try {
                    return obj.GetLinkCount();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String MIMEType {
            get {
                try {
                    return obj.GetMimeType();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetMimeType(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public long ModifiedTime {
            get {
                try {
                    return obj.GetCreateTime();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetCreateTime(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int ModifiedTimeNanos {
            get {
                try {
                    return obj.GetCreateTimeSubsecond();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetCreateTimeSubsecond(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String OwnerId {
            get {
                try {
                    return obj.GetOwnerName();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetOwnerName(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// Permissions as an int and PermissionsOctal as a string use separate native accessors;
        /// this wrapper does no conversion between them.
        /// </summary>
        [DefaultValue(0)]
        public int Permissions {
            get {
                try {
                    return obj.GetPermissions();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetPermissions(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String PermissionsOctal {
            get {
                try {
                    return obj.GetOctalPermissions();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    // Any checking of the octal text rests on the native object, and an
                    // EngineException it raises surfaces as RaldaRixException.
                    obj.SetOctalPermissions(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public long Size {
            get {
                try {
                    return obj.GetSize();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// A raw int from the native object; no named values are applied here.
        /// </summary>
        [DefaultValue(0)]
        public int TextHint {
            get {
                try {
                    return obj.GetTextHint();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String UntranslatedName {
            get {
                try {
                    return obj.GetExtendedOwner();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }


        #endregion

        #region Lifecycle

        public void Dispose() {
            // Guarded by both a null check and an IDisposable check, so calling it twice, or on a
            // record that is not disposable, only clears the field.
            if (obj != null && obj is IDisposable)  {
                ((IDisposable)obj).Dispose();
            }
            obj = null;
        }

        public Object Clone() {
            // Wraps the record that CloneAttributes returns rather than this one; an
            // EngineException from it is not converted.
            return new SFTPFileAttributes((SftpAttributes)obj.CloneAttributes());
        }

        #endregion
        /// <summary>
        /// Used to retrieve descriptive information about a type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]    
        public String[] GetDescriptiveProps() {
            // A disposed wrapper has a null obj, which fails the is test, so an empty array comes
            // back rather than an exception.
            if (obj is IPropertyDescriber)
                return ((IPropertyDescriber)obj).GetDescriptiveProps();
            return new String[0];
        }

        /// <summary>
        /// Used to determine if certain properties should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]    
        public Boolean GetShouldSerialize() {
            // False when the record is null or does not implement IPropertyDescriber; the && keeps
            // the cast from running in those cases.
            return obj is IPropertyDescriber && ((IPropertyDescriber)obj).GetShouldSerialize();
        }
    }
}
