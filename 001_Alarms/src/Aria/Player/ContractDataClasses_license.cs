/*
 * Describes the licence state and one program file as plain data-contract records with no logic.
 * Any date, validity or size check happens in the code that reads them.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// License data.
    /// </summary>
    [DataContract]
    public class LicenseDC
    {
        [DataMember]
        public DateTime m_licenseDate;

        /// <summary>True if license is valid for given M_LICENSE_DATE.</summary>
        [DataMember]
        public Boolean m_valid;

        /// <summary>Number of days before expiration to display warning.</summary>
        [DataMember]
        public Int32 m_warningDays;
    }
}

namespace Aria.Player
{
    /// <summary>
    /// Executable file description.
    /// </summary>
    [DataContract]
    public class ExeFileDC
    {
        /// <summary>
        /// The size beside this name is an int, so it can describe files only up to 2,147,483,647
        /// bytes.
        /// </summary>
        [DataMember]
        public string m_name;

        /// <summary>
        /// Executable file size in bytes.
        /// </summary>
        [DataMember]
        public int m_size;

        /// <summary>
        /// Version of the file, usually in format x.y.z.q
        /// </summary>
        [DataMember]
        public string m_fileVersion;
    }
}
