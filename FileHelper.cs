/*
 * Performs file-system, download and mail-attachment operations from SQL Server CLR code, trying
 * each one up to twice under different Windows identities. The constructor loads domain, user and
 * password parameters from ParameterStore. Every operation except the download runs inside a
 * NetworkAuth scope built from those values. Attempt 0 impersonates the calling SQL login's
 * Windows identity, and attempt 1 runs under the process's own identity. Each method returns an
 * empty string on success, or an "ERRORE" string with the attempt count and every exception text,
 * and hands back any object it opens through an out parameter. The err, name, AttemptIndex and
 * FileInfo_tmp fields are overwritten by every call, so one instance should serve one call at a
 * time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Linq;
using System.Text;
using tuple = Functions.tuple;

public class FileHelper
{
	/// <summary>
	/// Windows account name of the SQL caller, set whenever attempt 0 reaches impersonation;
	/// otherwise it keeps its previous value.
	/// </summary>
	public string name;
	/// <summary>
	/// Exception text collected during the latest call, reset to empty at the start of each Set
	/// method and embedded in the returned error string.
	/// </summary>
	public string err;

	/// <summary>
	/// Left at the attempt that succeeded (0 or 1), or at 2 once both attempts have failed, so
	/// callers can tell which identity worked.
	/// </summary>
	public int AttemptIndex = 0;

	/// <summary>
	/// Credentials read from the parameters "*domain", "*user" and "*pass"; each stays empty when
	/// its parameter is absent, and all three are passed to NetworkAuth.
	/// </summary>
	string domain = "";
	string user = "";
	string pass = "";

	/// <summary>
	/// Scratch holder for the framework FileInfo, shared by SetFileInfo and SetFileAttributes and
	/// replaced on each of their calls.
	/// </summary>
	System.IO.FileInfo FileInfo_tmp = null;

	public FileHelper ()
	{
		// Each name is matched exactly, and FirstOrDefault takes the first match if a name
		// repeats; when the store returns null, all three credentials keep their empty defaults.
		IEnumerable rs0 = ParameterStore.GetParametersMem ("");
		if (rs0 != null) {
			var dr0 = rs0.Cast<tuple.parameter<string, int, string, SqlString, DateTime>>().Where(t => t.Name.Equals ("*domain")).FirstOrDefault();
	        domain = (dr0 != null) ? dr0.Value.ToString() : "";
			
			dr0 = rs0.Cast<tuple.parameter<string, int, string, SqlString, DateTime>>().Where(t => t.Name.Equals ("*user")).FirstOrDefault();
	        user = (dr0 != null) ? dr0.Value.ToString() : "";
			
			dr0 = rs0.Cast<tuple.parameter<string, int, string, SqlString, DateTime>>().Where(t => t.Name.Equals ("*pass")).FirstOrDefault();
	        pass = (dr0 != null) ? dr0.Value.ToString() : "";
		}
	}

	/// <summary>
	/// Opens a reader for file in code page enc (for example 65001 for UTF-8). The caller owns the
	/// reader and must dispose it, because it stays open after the impersonation and NetworkAuth
	/// scopes end.
	/// </summary>
	[SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public string SetStreamReader(string file, int enc, out StreamReader StreamReader)
    {
		System.Security.Principal.WindowsImpersonationContext wic = null;
		err = "";
		StreamReader = null;

		// Attempt 0 runs as the caller's Windows identity and attempt 1 as the process identity;
		// the first attempt that opens the file returns at once.
		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			// Releases any reader left by an earlier attempt before retrying, so no handle stays
			// open.
			if (StreamReader != null) {
				StreamReader.Dispose ();
				StreamReader.Close ();
			}
			wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						// If the identity cannot be obtained or impersonated, the exception is
						// logged as attempt 0 and the loop moves on to attempt 1.
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					// No impersonation here, so the operation runs under the SQL Server process
					// account.
					case 1:
						
						break;
				}

				// The return inside this block leaves the NetworkAuth scope first, then the
				// finally below reverts impersonation.
				using (new NetworkAuth(user, domain, pass))
				{
					StreamReader = new StreamReader (file, Encoding.GetEncoding(enc));
					
                    return "";
				}
            }
			catch (Exception e)
			{
				// Each failure appends a newline, the attempt number, a dash and the full
				// exception text, so the errors of both attempts are kept in order.
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                // Impersonation must be undone on every path, or later code on this thread would
                // keep running as the caller.
                if (wic != null)
                    wic.Undo();
            }
        }

        // Reached only after both attempts fail, so AttemptIndex is 2 here and the result reads
        // "ERRORE - 2 - " followed by both logged errors.
        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Uses the same two-attempt scheme as SetStreamReader to open file with the given mode and
	/// access; the caller owns the returned stream and must dispose it.
	/// </summary>
	[SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public string SetFileStream(string file, FileMode FileMode, FileAccess FileAccess, out FileStream FileStream)
    {
		System.Security.Principal.WindowsImpersonationContext wic = null;
		err = "";
		FileStream = null;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			if (FileStream != null) {
				FileStream.Dispose ();
				FileStream.Close ();
			}
			wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{
					FileStream = File.Open (file, FileMode, FileAccess);
					
                    return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Creates file, or truncates it if it exists because append is false, and writes in code page
	/// enc; the caller must dispose the writer so its content is flushed.
	/// </summary>
	[SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public string SetStreamWriter(string file, int enc, out StreamWriter StreamWriter)
    {
		System.Security.Principal.WindowsImpersonationContext wic = null;
		err = "";
		StreamWriter = null;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			if (StreamWriter != null) {
				StreamWriter.Dispose ();
				StreamWriter.Close ();
			}
			wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{
					StreamWriter = new StreamWriter (file, false, Encoding.GetEncoding(enc));
					
                    return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Ensures that path exists: the empty filter selects the create branch, and the file list is
	/// discarded.
	/// </summary>
	[SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public string SetDirectory(string path)
    {
		string[] filePaths;
		return SetDirectory (path, "", System.IO.SearchOption.AllDirectories, out filePaths);
    }

	/// <summary>
	/// Lists the files under path and all its subdirectories whose names end with filter.
	/// </summary>
	public string SetDirectory(string path, string filter, out string[] filePaths)
    {
		return SetDirectory (path, filter, System.IO.SearchOption.AllDirectories, out filePaths);
    }

	/// <summary>
	/// Either lists files or ensures a directory exists, depending on whether filter is empty.
	/// </summary>
	[SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public string SetDirectory(string path, string filter, System.IO.SearchOption SearchOption, out string[] filePaths)
    {
		err = "";
		filePaths = null;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			System.Security.Principal.WindowsImpersonationContext wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{
					// A filter such as ".csv" becomes the pattern "*.csv"; this branch does not
					// create a missing path, so the listing throws instead.
					if (!filter.Equals(""))
					{
						filePaths = Directory.GetFiles (path, "*"+filter, SearchOption);
					}
					else
					{
						// With an empty filter, filePaths stays null and the only effect is
						// creating the directory if it is missing.
						if (!Directory.Exists (path)) {
							Directory.CreateDirectory (path);
						}
					}
					
					
                    return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Plain copy of selected System.IO.FileInfo properties, returned by SetFileInfo.
	/// </summary>
	public class FileInfo
    {
        public string Name;
		public string Path;
		public string FullName;
		public string Extension;
		public DateTime CreationTime;
		public DateTime LastWriteTime;
		public DirectoryInfo Directory;
		public long Length;
		public bool Exists;
	}

	/// <summary>
	/// Fills a FileInfo snapshot for file; a file that does not exist still counts as success, with
	/// Exists false.
	/// </summary>
	[SqlFunction( SystemDataAccess= SystemDataAccessKind.Read )]
    public string SetFileInfo(string file, out FileInfo FileInfo)
    {
		err = "";
		FileInfo = null;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			System.Security.Principal.WindowsImpersonationContext wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{
					FileInfo_tmp = new System.IO.FileInfo (file);
			    	FileInfo = new FileInfo ();
			    	FileInfo.Name = FileInfo_tmp.Name;
					FileInfo.FullName = FileInfo_tmp.FullName;
			    	FileInfo.Path = FileInfo_tmp.DirectoryName;
			    	FileInfo.CreationTime = FileInfo_tmp.CreationTime;
			    	FileInfo.LastWriteTime = FileInfo_tmp.LastWriteTime;
					FileInfo.Directory = FileInfo_tmp.Directory;
					
					FileInfo.Exists = FileInfo_tmp.Exists;
					FileInfo.Extension = FileInfo_tmp.Extension;
					// Length is read only for existing files, because the framework property
					// throws for a missing one; otherwise it stays 0.
					if(FileInfo_tmp.Exists)
						FileInfo.Length = FileInfo_tmp.Length;

					return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Downloads uriDownload into file with the WebClient the caller supplies; this method opens no
	/// NetworkAuth scope, so the two attempts differ only in impersonation.
	/// </summary>
	[SqlFunction( SystemDataAccess= SystemDataAccessKind.Read )]
    public string SetDownloadFile(WebClient req, Uri uriDownload, string file)
    {
		err = "";

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			System.Security.Principal.WindowsImpersonationContext wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				req.DownloadFile(uriDownload, file);

				return "";
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Builds a mail attachment from file; the caller owns the attachment and must dispose it to
	/// release the file.
	/// </summary>
	[SqlFunction( SystemDataAccess= SystemDataAccessKind.Read )]
    public string SetAttachment(string file, out Attachment Attachment)
    {
		err = "";
		Attachment = null;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			if (Attachment != null) {
				Attachment.Dispose ();
			}
			System.Security.Principal.WindowsImpersonationContext wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{
					Attachment = new Attachment(file);
					
                    return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Copies (action 0), moves (1) or deletes (2) a file; any other action only checks that the
	/// source exists and returns success.
	/// </summary>
	[SqlFunction( SystemDataAccess= SystemDataAccessKind.Read )]
    public string SetFile(string pathFrom, string fileFrom, string pathTo, string fileTo, int action, bool overwrite)
    {
		err = "";
		// Paths and names are joined without a separator, so pathFrom and pathTo must end with
		// one, as in C:\in\ followed by a.txt.
		String fileF = pathFrom + fileFrom;
		String fileT = pathTo + fileTo;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			System.Security.Principal.WindowsImpersonationContext wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{

					// A missing source is turned into an exception, so it is logged and retried
					// like any other failure.
					if (!File.Exists(fileF))
					{
						throw new Exception("file '"+fileF+"' does not exists");
					}

					switch (action)
					{
						case 0:
							if (!Directory.Exists (pathTo)) {
								Directory.CreateDirectory (pathTo);
							}
							File.Copy (fileF, fileT, overwrite);
						break;

						case 1:
							if (!Directory.Exists (pathTo)) {
								Directory.CreateDirectory (pathTo);
							}
							// File.Move fails when the destination exists, so overwrite deletes
							// the destination first; File.Delete does nothing when that file is
							// absent.
							if (overwrite) {
								File.Delete (fileT);
							}
							File.Move (fileF, fileT);
						break;

						case 2:
							// Deletion uses only pathFrom and fileFrom; pathTo, fileTo and
							// overwrite are ignored.
							File.Delete (fileF);
						break;
					}
					
                    return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }

	/// <summary>
	/// Smaller snapshot than FileInfo, without Exists, Extension or FullName, filled by
	/// SetFileAttributes.
	/// </summary>
	public class FileAttributes
    {
        public string Name;
		public string Path;
		public DateTime CreationTime;
		public DateTime LastWriteTime;
		public DirectoryInfo Directory;
		public long Length;
	}

	[SqlFunction( SystemDataAccess= SystemDataAccessKind.Read )]
    public string SetFileAttributes(string file, out FileAttributes FileAttributes)
    {
		err = "";
		FileAttributes = null;

		for (AttemptIndex = 0; AttemptIndex < 2; ++AttemptIndex)
        {
			System.Security.Principal.WindowsImpersonationContext wic = null;
			try
            {
                switch (AttemptIndex)
                {
					case 0:
						WindowsIdentity wi = SqlContext.WindowsIdentity;
						wic = wi.Impersonate();
						name = wi.Name;

						break;
					
					case 1:
						
						break;
				}

				using (new NetworkAuth(user, domain, pass))
				{
					FileInfo_tmp = new System.IO.FileInfo (file);
			    	FileAttributes = new FileAttributes ();
			    	FileAttributes.Name = FileInfo_tmp.Name;
			    	FileAttributes.Path = FileInfo_tmp.DirectoryName;
			    	FileAttributes.CreationTime = FileInfo_tmp.CreationTime;
			    	FileAttributes.LastWriteTime = FileInfo_tmp.LastWriteTime;
					FileAttributes.Directory = FileInfo_tmp.Directory;
					// Read unconditionally, so a missing file throws here, and after both attempts
					// the method returns an error string rather than a Length of 0.
					FileAttributes.Length = FileInfo_tmp.Length;

					return "";
				}
            }
			catch (Exception e)
			{
				err = err + "\n" + AttemptIndex + "-" + e.ToString ();
			}
            finally
			{
                if (wic != null)
                    wic.Undo();
            }
        }

        return "ERRORE - " + AttemptIndex + " - " + err;
    }
	
	
}
