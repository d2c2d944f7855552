using System;
using System.Collections.Generic;
using System.IO;
using ScoutUtil.Utils.DataMasking.Replacers;

namespace ScoutUtil.Utils.DataMasking
{
    /// <summary>
    /// What to mask: the bundle zip and the kinds of values replaced (user, domain, server names of this machine by default).
    /// </summary>
    public class Arguments
    {
        public string ZipFilePath { get; set; }
        public List<ReplacerTypes> Replacers { get; set; } = new List<ReplacerTypes> { ReplacerTypes.UserNameReplacer, ReplacerTypes.DomainReplacer, ReplacerTypes.ServerReplacer };
    }

    /// <summary>
    /// A masked bundle: the masked zip and the csv table mapping each masked value to its token.
    /// </summary>
    public class ScoutBundle
    {
        public string TargetZipPath { get; set; }
        public string MappingTableCsvPath { get; set; }
        public string SavedMappingTableCsvPath { get; set; }

        /// <summary>
        /// The masked zip replaces the source zip, so only masked data is uploaded; the mapping table stays local.
        /// </summary>
        public string SaveUploadBundle(string sourceZipPath)
        {
            return Save(sourceZipPath);
        }

        /// <summary>
        /// The masked zip replaces the source zip and the mapping table is saved beside it.
        /// </summary>
        public string SaveBundle(string sourceZipPath)
        {
            return Save(sourceZipPath);
        }

        private string Save(string sourceZipPath)
        {
            try
            {
                File.Delete(sourceZipPath);
                File.Move(TargetZipPath, sourceZipPath);
                TargetZipPath = sourceZipPath;
                SavedMappingTableCsvPath = Path.ChangeExtension(sourceZipPath, ".mapping.csv");
                File.Copy(MappingTableCsvPath, SavedMappingTableCsvPath, true);
                File.Delete(MappingTableCsvPath);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
