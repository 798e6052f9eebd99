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
				ErrorResponse r=new ErrorResponse(Request,Response.ResponseType.Found);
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

				MultipartFormData req=new MultipartFormData(Request,sLogicalPath);
				if(Request.ContentLength>0)
				{
					try
					{
						req.ReadMultipartBody(Request.ContentType,Request.ContentLength,Request.networkStream);
					
						// redirect to the file manager
						ErrorResponse fr=new ErrorResponse(Request,Response.ResponseType.Found);
						fr.newLocation=Request.sRequestedPath;
						return sendResponse(fr);
					}
					catch(Exception)
					{
						ErrorResponse fr=new ErrorResponse(Request,Response.ResponseType.InternalServerError);
						return sendResponse(fr);
					}
				}
				else
				{
					ErrorResponse fr=new ErrorResponse(Request,Response.ResponseType.Found);
					fr.newLocation="/";
					return sendResponse(fr);
				}
			}
			else
			{
				// Empty path, redirect to added "/"
				if( sLogicalPath == null )
				{
					ErrorResponse fr=new ErrorResponse(Request,Response.ResponseType.Found);
					fr.newLocation=Request.sRequestedPath + "/";
					return sendResponse(fr);
				}

				// on nettoie las caracteres interdits
				sLogicalPath = sLogicalPath.Replace('/','\\');

				// on interdid totalement les ".." dans les url
				if( sLogicalPath.IndexOf("..") != -1 )
				{
					throw new PathException(sLogicalPath);
				}

				// do we have _ONE_ file ?
				if( System.IO.File.Exists( sLogicalPath ) )
				{
						
					System.IO.FileInfo fi=new System.IO.FileInfo(sLogicalPath.TrimEnd('\\'));

					string p=fi.FullName;
					p=(new System.Uri(p)).AbsolutePath;
					
					// Is it an image file, and do we have a thumnail inits parameters ?
					if(FileTypes.GetMimeType(fi.Extension).StartsWith("image/") && 
					   Request.GetParams.ContainsKey("w"))
					{
						// what is the width ?
						int w=int.Parse(Request.GetParams["w"]);
						int h=w;

						// what is the height?				
						if(Request.GetParams.ContainsKey("h"))
						{							
							h=int.Parse(Request.GetParams["h"]);							
						}
							
						// Send a Thumbnail Response
						ThumbnailResponse r=new ThumbnailResponse(Request,sLogicalPath,w,h);
						return sendResponse(r);
					}
					
					// Send a file response
					FileResponse r=new FileResponse(Request, sLogicalPath);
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
							r=new ListingResponse(Request, sLogicalPath, Request.sRequestedPath );
						}
						return sendResponse(r);
					}
					else 
					{
						ErrorResponse r=new ErrorResponse(Request,Response.ResponseType.MovedPermanently);
						r.newLocation=Request.sRequestedPath + "/";
						return sendResponse(r);
					}
				}
				else
				{
					// do not exist -> error 404
					ErrorResponse r = new ErrorResponse(Request,Response.ResponseType.NotFound);
					return sendResponse(r);
				}
			}
		}
	}
}
