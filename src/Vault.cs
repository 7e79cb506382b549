using System.IO;
using System.Security.Cryptography;

namespace StaffFolio;

// Keeps the words and the files of Confidential documents, Discipline
// records, injuries and contractor documents locked up with AES-GCM,
// under a key that is in memory only while someone is logged in.
public static class Vault
{
	// Marks a piece of text that has been locked up.
	private const string TextPrefix = "enc1:";

	// What shows on screen for locked text when there is no key or the
	// text does not open.
	public const string CannotBeRead = "(cannot be read)";

	// The stored name of a locked-up document file ends with this.
	public const string LockedExtension = ".locked";

	// The first 8 bytes of a locked-up file.
	private static readonly byte[] Magic = "SFLOCK1\n"u8.ToArray();

	/// <summary>
	/// Changing KeyRounds means keys wrapped earlier no longer unwrap, since the count is not
	/// stored with them.
	/// </summary>
	private const int NonceSize = 12;
	private const int TagSize = 16;
	private const int KeyRounds = 200000;

	// The key, in memory while someone is logged in.
	public static byte[]? Key { get; set; }

	/// <summary>
	/// 32 bytes makes this an AES-256 key.
	/// </summary>
	public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

	// First 12 bytes: nonce. Next 16 bytes: tag. Rest: the encrypted
	// text itself, same length as the original.
	public static byte[] Seal(byte[] key, byte[] plain)
	{
		// The sealed array is 28 bytes longer than the plain one, so 100 bytes become 128.
		byte[] sealed_ = new byte[NonceSize + TagSize + plain.Length];
		// The nonce is fresh for every Seal call because GCM must never reuse a nonce under one
		// key.
		byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
		nonce.CopyTo(sealed_, 0);
		using var gcm = new AesGcm(key, TagSize);
		gcm.Encrypt(nonce, plain,
			sealed_.AsSpan(NonceSize + TagSize),
			sealed_.AsSpan(NonceSize, TagSize));
		return sealed_;
	}

	public static byte[] Open(byte[] key, ReadOnlySpan<byte> data)
	{
		// This check turns short input into a CryptographicException, which callers already catch,
		// before the slicing below can fail. A wrong key or changed bytes also throw here, from
		// the tag check.
		if (data.Length < NonceSize + TagSize)
			throw new CryptographicException("The encrypted data is too short.");
		byte[] plain = new byte[data.Length - NonceSize - TagSize];
		using var gcm = new AesGcm(key, TagSize);
		gcm.Decrypt(data[..NonceSize], data[(NonceSize + TagSize)..],
			data.Slice(NonceSize, TagSize), plain);
		return plain;
	}

	public static bool IsSealedText(string text) => text.StartsWith(TextPrefix, StringComparison.Ordinal);

	/// <summary>
	/// Empty text stays empty and sealed text is not sealed twice, so calling this again is
	/// harmless. "hello" becomes 33 bytes, then 44 Base64 characters, then 49 with the prefix.
	/// </summary>
	public static string SealText(byte[] key, string text) => text.Length == 0 || IsSealedText(text)
		? text
		: TextPrefix + Convert.ToBase64String(Seal(key, System.Text.Encoding.UTF8.GetBytes(text)));

	// Throws when the text does not open, which means it was saved
	// under some other key or has been damaged.
	public static string OpenText(byte[] key, string text)
	{
		// Plain text passes through unchanged, so fields can mix sealed and open values.
		if (!IsSealedText(text)) return text;
		try
		{
			return System.Text.Encoding.UTF8.GetString(Open(key,
				Convert.FromBase64String(text[TextPrefix.Length..])));
		}
		catch (FormatException)
		{
			// Bad Base64 is reported as CryptographicException, so callers need to catch only one
			// type.
			throw new CryptographicException("The encrypted wording is damaged.");
		}
	}

	// What shows on screen for one piece of text. Locked text with no
	// key, or that does not open, reads as CannotBeRead.
	public static string Show(string text)
	{
		if (!IsSealedText(text)) return text;
		if (Key is null) return CannotBeRead;
		try
		{
			return OpenText(Key, text);
		}
		catch (CryptographicException)
		{
			return CannotBeRead;
		}
	}

	// The key is wrapped under a key made from a secret: a password
	// or a recovery code.
	public static string WrapKey(byte[] key, string secret)
	{
		byte[] salt = RandomNumberGenerator.GetBytes(16);
		byte[] wrapKey = Rfc2898DeriveBytes.Pbkdf2(secret, salt, KeyRounds,
			HashAlgorithmName.SHA256, 32);
		// The result is "salt:sealed key". A 16-byte salt gives 24 characters and the 60-byte
		// sealed key gives 80, so the whole string is 105. Base64 has no colon, so the split in
		// UnwrapKey finds exactly two parts.
		return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Seal(wrapKey, key));
	}

	/// <summary>
	/// Returns null for a wrong secret and for a malformed string alike.
	/// </summary>
	public static byte[]? UnwrapKey(string stored, string secret)
	{
		string[] parts = stored.Split(':');
		if (parts.Length != 2) return null;
		try
		{
			byte[] wrapKey = Rfc2898DeriveBytes.Pbkdf2(secret,
				Convert.FromBase64String(parts[0]), KeyRounds,
				HashAlgorithmName.SHA256, 32);
			return Open(wrapKey, Convert.FromBase64String(parts[1]));
		}
		catch (Exception ex) when (ex is FormatException or CryptographicException)
		{
			return null;
		}
	}

	public static bool IsSealedFile(string path)
	{
		byte[] head = Secure.ReadAllBytes(path);
		return head.Length >= Magic.Length
			&& head.AsSpan(0, Magic.Length).SequenceEqual(Magic);
	}

	// Seals the contents of one file into another path. The two may be
	// the same path.
	public static void SealFile(byte[] key, string source, string target)
	{
		// The whole source is read before the target is written, which is why the two may be the
		// same path. Output is 8 + 28 + n bytes.
		byte[] sealed_ = Seal(key, Secure.ReadAllBytes(source));
		byte[] output = new byte[Magic.Length + sealed_.Length];
		Magic.CopyTo(output, 0);
		sealed_.CopyTo(output, Magic.Length);
		Secure.WriteAllBytes(target, output);
	}

	// The contents of a locked file.
	public static byte[] OpenFile(byte[] key, string path)
	{
		byte[] data = Secure.ReadAllBytes(path);
		// A file without Magic gets its own message instead of a tag failure.
		if (data.Length < Magic.Length
			|| !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
			throw new CryptographicException("This file is not an encrypted Staff Folio file.");
		return Open(key, data.AsSpan(Magic.Length));
	}

	// Writes the locked file out in the open to the target path.
	public static void UnsealFile(byte[] key, string source, string target) =>
		Secure.WriteAllBytes(target, OpenFile(key, source));

	public static string ViewFolder(Database db) => Path.Combine(DocumentStore.TempFolder(db), "view");

	// A copy of a locked file under its real name, in a folder of its own.
	public static string ViewCopy(Database db, byte[] key, string sealedPath, string fileName)
	{
		char[] invalid = Path.GetInvalidFileNameChars();
		// Invalid characters are stripped, and a name left empty becomes "document".
		string clean = new string(fileName.Where(c => !invalid.Contains(c)).ToArray()).Trim();
		if (clean.Length == 0) clean = "document";
		// Each copy gets its own random folder, so two files with the same name do not clash.
		string folder = Path.Combine(ViewFolder(db), Guid.NewGuid().ToString("N")[..12]);
		Directory.CreateDirectory(folder);
		string copy = Path.Combine(folder, clean);
		File.WriteAllBytes(copy, OpenFile(key, sealedPath));
		return copy;
	}

	// Saves back any edits, then takes out the view copies.
	public static void ClearViewCopies(Database db)
	{
		string view = ViewFolder(db);
		if (!Directory.Exists(view)) return;
		// Edits are saved back before the folders go. Deleting first would lose them.
		Secure.SaveBackEdits(db);
		foreach (string folder in Directory.GetDirectories(view))
		{
			// A folder that cannot be deleted is left behind, and the rest are still removed.
			try { Directory.Delete(folder, true); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}

	private static bool IsLockedPath(string storedPath)
		=> storedPath.EndsWith(LockedExtension, StringComparison.OrdinalIgnoreCase);

	// Opens a document's words for the screen.
	public static EmployeeDocument ForScreen(EmployeeDocument d)
	{
		d.Title = Show(d.Title);
		d.OriginalName = Show(d.OriginalName);
		d.Note = Show(d.Note);
		return d;
	}

	// Seals the title and the note.
	public static void SealWording(byte[] key, EmployeeDocument d)
	{
		d.Title = SealText(key, d.Title);
		d.Note = SealText(key, d.Note);
	}

	// Locks up a document's words and its file, in the record itself,
	// or the words alone when the file is already sealed. Returns the
	// normal copy of the file, for deleting once the database has it.
	public static string? SealDocument(Database db, byte[] key, EmployeeDocument d)
	{
		string? removable = null;
		// Without a file on disk only the words are sealed, and StoredPath is left as it was.
		if (!IsLockedPath(d.StoredPath))
		{
			string sealedPath = DocumentStore.FullPath(db, d.StoredPath);
			if (Secure.Exists(sealedPath))
			{
				// A random 16-character name keeps the real file name out of the folder.
				string locked = Path.Combine(Path.GetDirectoryName(d.StoredPath) ?? "",
					Guid.NewGuid().ToString("N")[..16] + LockedExtension);
				SealFile(key, sealedPath, DocumentStore.FullPath(db, locked));
				// The real name is kept before the stored name is replaced.
				if (d.OriginalName.Length == 0)
					d.OriginalName = Path.GetFileName(d.StoredPath);
				d.StoredPath = locked;
				removable = sealedPath;
			}
		}
		SealWording(key, d);
		// SealWording covers only the title and note. The original name is sealed here, after it
		// may have been filled in above.
		d.OriginalName = SealText(key, d.OriginalName);
		return removable;
	}

	// Saves a new document, with a Confidential one's words and file
	// locked up first when someone is logged in.
	public static void SaveNewDocument(Database db, EmployeeDocument d)
	{
		// Without a key the document is saved in the open, and NeedsEncrypting reports it later.
		string? removable = d.Section == EmployeeDocument.Confidential && Key is not null
			? SealDocument(db, Key, d)
			: null;
		db.SaveDocument(d);
		// The plain file is deleted only after the record pointing to the locked copy is saved.
		if (removable is not null) Secure.Delete(removable);
	}

	// Out of the vault: the words, and the file back under its real
	// name. Returns the locked copy of the file, for deleting once the
	// database has it.
	private static string? UnsealDocument(Database db, byte[] key, EmployeeDocument d)
	{
		string? removable = null;
		// The words are opened first. A wrong key throws here, before any file is written, and
		// OriginalName is plain when it is used below.
		d.Title = OpenText(key, d.Title);
		d.OriginalName = OpenText(key, d.OriginalName);
		d.Note = OpenText(key, d.Note);
		if (IsLockedPath(d.StoredPath))
		{
			string sealedPath = DocumentStore.FullPath(db, d.StoredPath);
			if (Secure.Exists(sealedPath))
			{
				var folder = Path.GetDirectoryName(d.StoredPath) ?? "";
				string name = d.OriginalName.Length > 0
					? Path.GetFileName(d.OriginalName) : "document";
				// Another file may be sitting at this name already.
				string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
				string normal = Path.Combine(folder, name);
				int n = 2;
				while (Secure.Exists(DocumentStore.FullPath(db, normal)))
				{
					// "report.pdf" becomes "report (2).pdf", then "report (3).pdf".
					normal = Path.Combine(folder, $"{stem} ({n}){ext}");
					n++;
				}
				UnsealFile(key, sealedPath, DocumentStore.FullPath(db, normal));
				d.StoredPath = normal;
				removable = sealedPath;
			}
		}
		return removable;
	}

	public static void SealRecord(byte[] key, HrRecord r)
	{
		// These five fields must match IsSealed(HrRecord) and the check in DecryptAll.
		r.Title = SealText(key, r.Title);
		r.Category = SealText(key, r.Category);
		r.Person = SealText(key, r.Person);
		r.Reference = SealText(key, r.Reference);
		r.Detail = SealText(key, r.Detail);
	}

	private static void UnsealRecord(byte[] key, HrRecord r)
	{
		r.Title = OpenText(key, r.Title);
		r.Category = OpenText(key, r.Category);
		r.Person = OpenText(key, r.Person);
		r.Reference = OpenText(key, r.Reference);
		r.Detail = OpenText(key, r.Detail);
	}

	// Opens a Discipline record's words for the screen; other records
	// come back as they are.
	public static HrRecord ForScreen(HrRecord r)
	{
		if (r.Kind != HrRecord.Discipline) return r;
		r.Title = Show(r.Title);
		r.Category = Show(r.Category);
		r.Person = Show(r.Person);
		r.Reference = Show(r.Reference);
		r.Detail = Show(r.Detail);
		return r;
	}

	// The words of an injury that Vault locks up, in one order, for going
	// over and for checking them all at once.
	private static string[] Wording(Injury x) =>
	[
		x.PersonName, x.JobTitle, x.Location, x.Description,
		x.BodyPart, x.Outcome, x.Note,
	];

	/// <summary>
	/// The fields here must match Wording, or some would be sealed and never checked.
	/// </summary>
	private static void SetWording(Injury x, Func<string, string> change)
	{
		(x.PersonName, x.JobTitle, x.Location, x.Description, x.BodyPart, x.Outcome, x.Note) =
			(change(x.PersonName), change(x.JobTitle), change(x.Location),
				change(x.Description), change(x.BodyPart), change(x.Outcome), change(x.Note));
	}

	public static void SealInjury(byte[] key, Injury x) => SetWording(x, t => SealText(key, t));

	// Opens an injury's words for the screen.
	public static Injury ForScreen(Injury x)
	{
		SetWording(x, Show);
		return x;
	}

	/// <summary>
	/// Empty fields count as sealed, because SealText leaves them empty.
	/// </summary>
	private static bool IsSealed(Injury x) => Wording(x).All(t => t.Length == 0 || IsSealedText(t));
	private static bool IsSealed(HrRecord r) => new[] { r.Title, r.Category, r.Person, r.Reference, r.Detail }
		.All(t => t.Length == 0 || IsSealedText(t));
	/// <summary>
	/// A document counts as sealed only when its file is locked as well, or there is no file on
	/// disk to lock.
	/// </summary>
	private static bool IsSealed(Database db, EmployeeDocument d) =>
		(IsLockedPath(d.StoredPath) || !Secure.Exists(DocumentStore.FullPath(db, d.StoredPath)))
		&& new[] { d.Title, d.OriginalName, d.Note }.All(t => t.Length == 0 || IsSealedText(t));

	private static IEnumerable<string> ContractorFiles(Database db) =>
		db.GetAllContractorDocuments().Select(d => Contractors.FullPath(db, d)).Where(Secure.Exists);

	public static bool NeedsEncrypting(Database db) =>
		db.GetDocumentsInSection(EmployeeDocument.Confidential).Any(d => !IsSealed(db, d))
		|| db.GetAllRecords(new[] { HrRecord.Discipline }).Any(r => !IsSealed(r))
		|| db.GetInjuries().Any(x => !IsSealed(x))
		|| ContractorFiles(db).Any(f => !IsSealedFile(f));

	// Locks up everything that is still in the open. Returns how many
	// items were locked up.
	public static int EncryptAll(Database db, byte[] key)
	{
		int count = 0;
		foreach (var d in db.GetDocumentsInSection(EmployeeDocument.Confidential).Where(d => !IsSealed(db, d)))
		{
			string? removable = SealDocument(db, key, d);
			// Each item is saved before its plain file is deleted, so a failure partway leaves
			// every record pointing to a file that exists.
			db.UpdateDocumentStorage(d);
			if (removable is not null) Secure.Delete(removable);
			count++;
		}
		foreach (var r in db.GetAllRecords(new[] { HrRecord.Discipline }).Where(r => !IsSealed(r)))
		{
			SealRecord(key, r);
			db.SaveRecord(r);
			count++;
		}
		foreach (string f in ContractorFiles(db).Where(f => !IsSealedFile(f)))
		{
			// SealFile reads the whole file before it writes, so the
			// sealed copy can go back under its own name.
			SealFile(key, f, f);
			count++;
		}
		foreach (var x in db.GetInjuries().Where(x => !IsSealed(x)))
		{
			SealInjury(key, x);
			db.SaveInjury(x);
			count++;
		}
		// Scrub runs only when at least one item was locked up.
		if (count > 0) db.Scrub();
		return count;
	}

	// Puts back everything locked up. Returns how many items were
	// unlocked.
	public static int DecryptAll(Database db, byte[] key)
	{
		int count = 0;
		foreach (var d in db.GetDocumentsInSection(EmployeeDocument.Confidential))
		{
			// Skipped when neither the file nor the words are locked.
			if (!IsLockedPath(d.StoredPath)
				&& !new[] { d.Title, d.OriginalName, d.Note }.Any(IsSealedText)) continue;
			// A key that does not open an item throws out of this method. Items already done stay
			// unlocked, and a later run skips them.
			string? removable = UnsealDocument(db, key, d);
			db.UpdateDocumentStorage(d);
			if (removable is not null) Secure.Delete(removable);
			count++;
		}
		foreach (var r in db.GetAllRecords(new[] { HrRecord.Discipline }))
		{
			if (!new[] { r.Title, r.Category, r.Person, r.Reference, r.Detail }.Any(IsSealedText)) continue;
			UnsealRecord(key, r);
			db.SaveRecord(r);
			count++;
		}
		// Contractor files are sealed in place, so only the Magic header tells them apart.
		foreach (string f in ContractorFiles(db).Where(IsSealedFile))
		{
			// Sealed in place, so it goes straight back under its own name.
			UnsealFile(key, f, f);
			count++;
		}
		foreach (var x in db.GetInjuries().Where(x => Wording(x).Any(IsSealedText)))
		{
			SetWording(x, t => OpenText(key, t));
			db.SaveInjury(x);
			count++;
		}
		return count;
	}
}
