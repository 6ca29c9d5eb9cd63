using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RockLib.Ark
{
	/// <summary>
	/// A file that is or will be in an archive, named by its directory and file name.
	/// </summary>
	public abstract class AbstractEntry
	{
		public string DirectoryName, FileName;

		protected AbstractEntry(string directoryName, string fileName)
		{
			DirectoryName = directoryName;
			FileName = fileName;
		}

		public string Name
		{
			get { return DirectoryName == "" ? FileName : DirectoryName + "/" + FileName; }
		}

		public abstract Stream OpenReadStream();
	}

	/// <summary>
	/// A local file, stored under the archive name given.
	/// </summary>
	public class FileEntry : AbstractEntry
	{
		private readonly FileInfo _file;

		public FileEntry(string name, FileInfo file) : base(name.Substring(0, Math.Max(0, name.LastIndexOf('/'))), name.Substring(name.LastIndexOf('/') + 1))
		{
			_file = file;
		}

		public override Stream OpenReadStream()
		{
			return _file.OpenRead();
		}

		/// <summary>
		/// The files under the directory and its subdirectories, named by their path relative
		/// to it after the prefix, where that name contains the filter.
		/// </summary>
		public static List<FileEntry> ProcessDirectory(string prefix, DirectoryInfo directory, string filter)
		{
			List<FileEntry> entries = new List<FileEntry>();
			foreach (FileInfo file in directory.GetFiles("*", SearchOption.AllDirectories).OrderBy(file => file.FullName, StringComparer.Ordinal))
			{
				string name = Path.GetRelativePath(directory.FullName, file.FullName).Replace('\\', '/');
				if (prefix != "") name = prefix.TrimEnd('/') + "/" + name;
				if (name.Contains(filter, StringComparison.OrdinalIgnoreCase)) entries.Add(new FileEntry(name, file));
			}
			return entries;
		}
	}

	public delegate void GetStreamCallback(DelegateEntry entry, object userData, out Stream stream, out long length);

	/// <summary>
	/// An entry whose data the callback makes only when the archive is written.
	/// </summary>
	public class DelegateEntry : AbstractEntry
	{
		private readonly GetStreamCallback _callback;
		private readonly object _userData;

		public DelegateEntry(string directoryName, string fileName, GetStreamCallback callback, object userData) : base(directoryName, fileName)
		{
			_callback = callback;
			_userData = userData;
		}

		public override Stream OpenReadStream()
		{
			Stream stream;
			long length;
			_callback(this, _userData, out stream, out length);
			return stream;
		}
	}

	/// <summary>
	/// An entry of an archive: its offset counts across all the parts.
	/// </summary>
	public class ArkFileEntry : AbstractEntry
	{
		internal readonly ArkFile Ark;
		public long Offset, Length;

		internal ArkFileEntry(ArkFile ark, string directoryName, string fileName, long offset, long length) : base(directoryName, fileName)
		{
			Ark = ark;
			Offset = offset;
			Length = length;
		}

		public int Part
		{
			get
			{
				int part = 0;
				while (part < Ark.PartCount - 1 && Offset >= Ark.GetPartStart(part + 1)) part++;
				return part;
			}
		}

		public long PartFileOffset
		{
			get { return Offset - Ark.GetPartStart(Part); }
		}

		public override Stream OpenReadStream()
		{
			byte[] data = new byte[Length];
			using (FileStream part = File.OpenRead(Ark.GetPartPath(Part)))
			{
				part.Position = PartFileOffset;
				part.ReadExactly(data);
			}
			return new MemoryStream(data);
		}
	}

	public class ArkFileEntries : List<ArkFileEntry>
	{
		public ArkFileEntries()
		{
		}

		public ArkFileEntries(IEnumerable<ArkFileEntry> entries) : base(entries)
		{
		}

		/// <summary>
		/// The entries whose name contains the mask, in any case; "" matches all.
		/// </summary>
		public ArkFileEntries Filter(string mask)
		{
			return new ArkFileEntries(this.Where(entry => entry.Name.Contains(mask, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>
		/// Writes each entry to directory/name.
		/// </summary>
		public void Write(string directory)
		{
			foreach (ArkFileEntry entry in this)
			{
				string path = Path.Combine(directory, entry.Name);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				using (Stream input = entry.OpenReadStream())
				using (FileStream output = File.Create(path))
				{
					input.CopyTo(output);
				}
			}
		}
	}

	/// <summary>
	/// The changes queued for an archive, by name (null for a deletion), applied when it is
	/// written.
	/// </summary>
	public class PreparedChangeList
	{
		private readonly ArkFile _ark;
		internal readonly Dictionary<string, AbstractEntry> Changes = new Dictionary<string, AbstractEntry>(StringComparer.OrdinalIgnoreCase);

		internal PreparedChangeList(ArkFile ark)
		{
			_ark = ark;
		}

		public int Count
		{
			get { return Changes.Count; }
		}

		public void Add(AbstractEntry entry)
		{
			if (_ark.Find(entry.Name) != null) Global.EventHandler.Info($"{entry.Name} already exists in the ARK; not added");
			else Changes[entry.Name] = entry;
		}

		public void Replace(AbstractEntry entry)
		{
			if (_ark.Find(entry.Name) == null) Global.EventHandler.Info($"{entry.Name} does not exist in the ARK; not replaced");
			else Changes[entry.Name] = entry;
		}

		public void Update(AbstractEntry entry)
		{
			Changes[entry.Name] = entry;
		}

		public void Delete(string name)
		{
			Changes[name] = null;
		}
	}
}
