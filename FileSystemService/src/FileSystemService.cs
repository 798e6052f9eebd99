#region Using directives

using System;
using System.Net.Sockets;

using httpserv;
using httpserv.Responses;
using httpserv.Services;
using httpserv.Utils;

#endregion

namespace FileSystemService
{
	public class FileSystemService : Service
	{
		bool responseXml;
		bool isUploadingFile;
		string sLogicalPath;
		
		
		public FileSystemService() :
		base()
		{
		}
		
		
		override public bool Exec()
		{
			bool logged=false;
			string ssid=null;
			if( Request.Cookies.ContainsKey( "SID" ) )
			{
				ssid=Request.Cookies["SID"];
			}
			else if(Request.GetParams.ContainsKey("SID")){
				ssid=Request.GetParams["SID"];
			}
			if(ssid!=null)
			{
				Session s=Request.ServerInstance.sessions.getSessionFromSID(ssid,ClientIP.getClientIP(Request.client));
				if(s!=null)
					logged=true;
			}
			
			if(!logged)
			{
				ErrorResponse r=new ErrorResponse(Request,Response.ResponseType.MOVED_TEMPORARILY);
				r.newLocation="/authent/";
				if(Request.ContentLength!=0)
				{
					r.mustCloseConnection=true;
				}
				return sendResponse(r);
			}
			
			String[] sAllDirs = Request.sRequestedPath.Split('/' );

			// our path skip the first two elements : /<systemname>/ so we start at 2
			int iStart=2;
			
			// Build our path by adding all remaining elements
			sLogicalPath = "";
			for ( int i = iStart; i < sAllDirs.Length; i++ )
			{
				if(sAllDirs[i]!="")
					sLogicalPath += sAllDirs[i] + "/";
			}
			
			// ugly Hack for fixing the root
			if(sLogicalPath.StartsWith("My Device"))
				sLogicalPath=sLogicalPath.Substring("My Device".Length);

			// Is this an XML request?
			if ( sAllDirs[1] == "xml" )
			{
				responseXml = true;
			}
			// or an upload request ?
			else if(Request.HttpMethod=="POST" && 
				Request.GetParams.ContainsKey("mode")  &&
				       Request.GetParams["mode"]=="upload")
			{
				isUploadingFile=true;
			}

			// Upload file
			if(isUploadingFile)
			{
				// on interdid totalement les ".." dans les url
				if( sLogicalPath.IndexOf("..") != -1 )
				{
					throw new PathException(sLogicalPath);
				}

				// a form posted from another site does not hold the session id
				if(Request.AllParams["token"]!=ssid)
				{
					ErrorResponse er=new ErrorResponse(Request,Response.ResponseType.ACCESS_FORBIDDEN);
					er.mustCloseConnection=true;
					return sendResponse(er);
				}

				MultipartFormData formData=new MultipartFormData(Request,sLogicalPath);
				if(Request.ContentLength>0)
				{
					try
					{
						formData.ReadMultipartBody(Request.ContentType,Request.ContentLength,Request.networkStream);
					
						// redirect to the file manager
						ErrorResponse er=new ErrorResponse(Request,Response.ResponseType.MOVED_TEMPORARILY);
						er.newLocation=Request.sRequestedPath;
						return sendResponse(er);
					}
					catch(Exception)
					{
						ErrorResponse er=new ErrorResponse(Request,Response.ResponseType.INTERNAL_SERVER_ERROR);
						return sendResponse(er);
					}
				}
				else
				{
					ErrorResponse er=new ErrorResponse(Request,Response.ResponseType.MOVED_TEMPORARILY);
					er.newLocation="/";
					return sendResponse(er);
				}
			}
			else
			{
				// Empty path, redirect to added "/"
				if( sLogicalPath == null )
				{
					ErrorResponse er=new ErrorResponse(Request,Response.ResponseType.MOVED_TEMPORARILY);
					er.newLocation=Request.sRequestedPath + "/";
					return sendResponse(er);
				}

				// on nettoie las caracteres interdits
				sLogicalPath = sLogicalPath.Replace('/',System.IO.Path.DirectorySeparatorChar);

				// on interdid totalement les ".." dans les url
				if( sLogicalPath.IndexOf("..") != -1 )
				{
					throw new PathException(sLogicalPath);
				}

				// the entry without its trailing separator; the edit view's links delete or rename it
				string action=Request.AllParams["action"];
				string sEntry=sLogicalPath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
				if( (action=="delete" || action=="rename") && (System.IO.File.Exists(sEntry) || System.IO.Directory.Exists(sEntry)) )
				{
					return sendResponse(EditEntry(action, sEntry, ssid));
				}

				// do we have _ONE_ file ?
				if( System.IO.File.Exists( sEntry ) )
				{
						
					System.IO.FileInfo fi=new System.IO.FileInfo(sEntry);
					
					// Is it an image file, and do we have a thumnail inits parameters ?
					if(FileTypes.GetMimeType(fi.Extension).StartsWith("image/") && 
					   Request.GetParams.ContainsKey("w"))
					{
						// what is the width ?
						int w;
						bool bSizeOk=int.TryParse(Request.GetParams["w"], out w);
						int h=w;

						// what is the height?				
						if(Request.GetParams.ContainsKey("h"))
						{							
							bSizeOk=int.TryParse(Request.GetParams["h"], out h) && bSizeOk;							
						}

						// a width or height that is no number
						if(!bSizeOk)
						{
							ErrorResponse er=new ErrorResponse(Request,Response.ResponseType.INTERNAL_SERVER_ERROR);
							return sendResponse(er);
						}
							
						// Send a Thumbnail Response
						ThumbnailResponse tr=new ThumbnailResponse(Request,fi.FullName,w,h);
						return sendResponse(tr);
					}
					
					// Send a file response
					FileResponse r=new FileResponse(Request, fi.FullName);
					r.sDateModified=Request.sIfModified;
					
					if(Request.AllParams["mode"]=="download")
					{
						r.sMime="application/octet-stream";
						r.sDownloadfilename=fi.Name;
					}
					return sendResponse(r);
				}
				else if( System.IO.Directory.Exists( sLogicalPath ) || sLogicalPath=="")
				{
					// Request a directory listing without '/' -> redirect it with '/'
					if( (Request.sRequestedPath.EndsWith("/")) || (sAllDirs[1] == "xml"  ) )
					{
						Response r;
						// Do we need to send an xml directory listing?
						if( responseXml )
						{
							r=new XmlListingResponse(Request, sLogicalPath, Request.sRequestedPath);
						}
						else
						{
							ListingResponse lr=new ListingResponse(Request, sLogicalPath, Request.sRequestedPath );
							lr.sid=ssid;
							r=lr;
						}
						return sendResponse(r);
					}
					else 
					{
						ErrorResponse r=new ErrorResponse(Request,Response.ResponseType.MOVED_PERMANENTLY);
						r.newLocation=Request.sRequestedPath + "/";
						return sendResponse(r);
					}
				}
				else
				{
					// do not exist -> error 404
					ErrorResponse r = new ErrorResponse(Request,Response.ResponseType.NOT_FOUND);
					return sendResponse(r);
				}
			}
		}

		// Deletes or renames the entry, then redirects to its folder's edit view; a rename
		// without a new name asks for it first. The links and the form carry the session id as
		// token, which a link or form of another site cannot hold.
		Response EditEntry(string action, string sEntry, string ssid)
		{
			string newname=Request.AllParams["newname"];
			if(action=="rename" && newname==null)
			{
				return new RenameResponse(Request, System.IO.Path.GetFileName(sEntry), ssid);
			}
			if(Request.AllParams["token"]!=ssid)
			{
				return new ErrorResponse(Request,Response.ResponseType.ACCESS_FORBIDDEN);
			}

			bool isFolder=System.IO.Directory.Exists(sEntry);
			if(action=="delete")
			{
				if(isFolder)
					System.IO.Directory.Delete(sEntry, true);
				else
					System.IO.File.Delete(sEntry);
			}
			else
			{
				string sNewEntry=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sEntry), System.IO.Path.GetFileName(newname));
				if(isFolder)
					System.IO.Directory.Move(sEntry, sNewEntry);
				else
					System.IO.File.Move(sEntry, sNewEntry);
			}

			string sPath=Request.sRequestedPath.TrimEnd('/');
			ErrorResponse r=new ErrorResponse(Request,Response.ResponseType.MOVED_TEMPORARILY);
			r.newLocation=sPath.Substring(0, sPath.LastIndexOf('/') + 1) + "?mode=edit";
			return r;
		}
	}
}
