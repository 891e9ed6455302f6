using System.Collections.Generic;

namespace WelretraCommon.Models
{
    /// <summary>Files to upload or process, with the field they belong to and the record data sent along.</summary>
    public class FileModel
    {
        string[] _filePaths;
        Dictionary<string, string> _data;

        public string Id { get; set; }
        public object Field { get; set; }
        public string FilePath { get; set; }
        /// <summary>The paths to upload; FilePath alone when not set.</summary>
        public string[] FilePaths { get => _filePaths ?? (FilePath == null ? null : new[] { FilePath }); set => _filePaths = value; }
        byte[] _bytes;
        /// <summary>The content; read from FilePath when not set.</summary>
        public byte[] Bytes { get => _bytes ?? (System.IO.File.Exists(FilePath) ? System.IO.File.ReadAllBytes(FilePath) : null); set => _bytes = value; }
        public string FileName { get; set; }
        public string FileFormat { get; set; }
        /// <summary>Form fields of the upload; holds the group id (Id) when not set, so the files are appended to it.</summary>
        public Dictionary<string, string> Data
        {
            get => _data ?? (Id.IsNull() ? null : new Dictionary<string, string> { ["id"] = Id });
            set => _data = value;
        }

        /// <summary>A picked file: its callers upload FileName as the path.</summary>
        public static implicit operator FileModel(string path) => new FileModel { FilePath = path, FileName = path };

        public static implicit operator FileModel(byte[] bytes) => new FileModel { Bytes = bytes };

        public static explicit operator FileModel(string[] paths) => new FileModel { FilePaths = paths };

        public static explicit operator FileModel(ApiFile file) =>
            file == null ? null : new FileModel { Id = file.Id, FilePath = file.FilePath, FileName = file.FileName, Bytes = file.Bytes };
    }
}
