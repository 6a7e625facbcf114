namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Contains M-Files file information including ID, name, extension and others.
    /// </summary>
    public class FileInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        /// <summary>
        /// An empty or null extension gives the bare name, so "report" with "pdf" becomes
        /// "report.pdf" and "readme" with no extension stays "readme".
        /// </summary>
        public string FullName => string.IsNullOrEmpty(Extension) ? Name : $"{Name}.{Extension}";
        /// <summary>
        /// Zero in both owner type and owner ID means no owner of its own; FileInfoList then uses
        /// its list-level object.
        /// </summary>
        public int OwnerObjectType { get; set; }
        public int OwnerObjectId { get; set; }
        public int OwnerObjectVersion { get; set; }
    }
}
