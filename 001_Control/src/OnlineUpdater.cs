/*
 * Checks a signed online manifest for a newer installer, downloads that installer, and starts it
 * only after it has been verified more than once. Check fetches the manifest over HTTPS.
 * ParseManifest verifies an RSA signature over the embedded payload, validates the payload's
 * fields and returns the update, which Check remembers. Download accepts only that remembered
 * object, streams the installer to a temporary file while hashing it, and records the final path.
 * LaunchInstaller accepts only that recorded path and hashes the file again before starting it.
 * All shared state sits behind one lock, and the calls must run in the order Check, Download,
 * LaunchInstaller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ShallowSeaControl {
internal sealed class OnlineUpdater {
/// <summary>
/// Caps on the manifest bytes, the decoded signed payload and the declared installer size (1 GiB),
/// applied before parsing or while streaming.
/// </summary>
private const int MaxManifestBytes=65536; private const int MaxPayloadBytes=32768; private const long MaxInstallerBytes=1024L*1024L*1024L;
/// <summary>
/// Connect and read/write timeout for each request, plus an overall one-hour download limit that
/// CopyAndVerify checks.
/// </summary>
private const int RequestTimeoutMs=15000; private const int DownloadTimeoutMs=3600000;
private readonly Uri manifestUri; private readonly string publicKeyXml; private readonly object gate=new object();
/// <summary>
/// checkedUpdate links Check to Download, and downloadedPath with downloadedUpdate links Download
/// to LaunchInstaller; publishedVersion keeps the last signed version seen, even when it is not
/// newer.
/// </summary>
private AvailableUpdate checkedUpdate; private AvailableUpdate downloadedUpdate; private string downloadedPath; private Version publishedVersion;
internal Version PublishedVersion{get{lock(gate){return publishedVersion;}}}
internal OnlineUpdater(Uri manifestUri,string publicKeyXml){
 if(manifestUri==null||!IsAllowedHttpsUri(manifestUri)) throw new ArgumentException("更新清单必须使用 HTTPS 绝对地址。","manifestUri");
 if(string.IsNullOrWhiteSpace(publicKeyXml)) throw new ArgumentException("缺少更新签名公钥。","publicKeyXml"); this.manifestUri=manifestUri; this.publicKeyXml=publicKeyXml;
}
 internal AvailableUpdate Check(Version installedVersion){
 // Earlier results are cleared first, so after a failed check Download refuses any older update
 // object.
 if(installedVersion==null) throw new ArgumentNullException("installedVersion"); lock(gate){checkedUpdate=null;publishedVersion=null;} byte[] manifest=ReadManifest();
 AvailableUpdate update=ParseManifest(manifest,installedVersion); lock(gate) checkedUpdate=update; return update;
}
 internal AvailableUpdate ParseManifest(byte[] manifestBytes,Version installedVersion){
 // The published version is reset before validation so a rejected manifest never leaves a stale
 // value.
 lock(gate) publishedVersion=null; if(manifestBytes==null||manifestBytes.Length==0||manifestBytes.Length>MaxManifestBytes) throw new InvalidDataException("更新清单大小无效。");
 if(installedVersion==null) throw new ArgumentNullException("installedVersion");
 var serializer=new JavaScriptSerializer {MaxJsonLength=MaxManifestBytes};
 var outer=ParseObject(serializer,DecodeUtf8(manifestBytes));
 // The outer JSON carries only the base64 payload and signature; every other field is read from
 // the payload, and only after the signature over its exact bytes has verified.
 byte[] payload=DecodeBase64(RequiredString(outer,"payload"),MaxPayloadBytes,"更新清单内容");
 byte[] signature=DecodeBase64(RequiredString(outer,"signature"),1024,"更新清单签名");
 if(!VerifySignature(payload,signature)) throw new InvalidDataException("更新清单签名验证失败。");
 var document=ParseObject(serializer,DecodeUtf8(payload));
 object schema;
 if(!document.TryGetValue("schema",out schema)||!(schema is int)||(int)schema!=1||!string.Equals(RequiredString(document,"product"),"shallow-sea-windows-x64",StringComparison.Ordinal)) throw new InvalidDataException("更新清单产品或格式无效。");
 string versionText=RequiredString(document,"version"); Version version; if(!Version.TryParse(versionText,out version)||version.Major<0||version.Minor<0||version.Build<0) throw new InvalidDataException("更新版本号无效。"); version=NormalizeVersion(version);
 // The installer must be an absolute HTTPS .exe URL on the same host and port as the manifest.
 Uri downloadUri; string url=RequiredString(document,"url"); if(!Uri.TryCreate(url,UriKind.Absolute,out downloadUri)||!IsAllowedHttpsUri(downloadUri)||!IsSameOrigin(manifestUri,downloadUri)||!string.Equals(Path.GetExtension(downloadUri.AbsolutePath),".exe",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新安装包地址无效。");
 long size=RequiredSize(document,"size"); if(size<=0||size>MaxInstallerBytes) throw new InvalidDataException("更新安装包大小超出限制。");
 // The digest is uppercased so that IsSha256 only has to accept 0-9 and A-F.
 string sha=RequiredString(document,"sha256").ToUpperInvariant(); if(!IsSha256(sha)) throw new InvalidDataException("更新安装包 SHA-256 无效。");
 string notes=RequiredString(document,"notes");
 // The version is recorded before the comparison so callers can show it even when no update is
 // offered.
 lock(gate) publishedVersion=version;
 if(version.CompareTo(NormalizeVersion(installedVersion))<=0) return null;
 return new AvailableUpdate(version,notes,downloadUri,sha,size);
}
 internal string Download(AvailableUpdate update,Action<long,long> progress){
 // Reference equality lets through only the object returned by the latest successful Check.
 if(update==null) throw new ArgumentNullException("update"); lock(gate) { if(!object.ReferenceEquals(update,checkedUpdate)) throw new InvalidOperationException("更新未经签名清单确认。"); }
 string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ShallowSeaWallpaper","updates");
 Directory.CreateDirectory(dir);
 // The GUID keeps each attempt's file names distinct, which FileMode.CreateNew below relies on.
 string stem="ShallowSeaSetup-"+update.Version+"-"+Guid.NewGuid().ToString("N");
 string tempPath=Path.Combine(dir,stem+".part");
 string finalPath=Path.Combine(dir,stem+".exe");
 // On any failure both the .part file and the renamed file are deleted and the exception is
 // rethrown.
 try {
 using(HttpWebResponse response=GetOkResponse(CreateRequest(update.DownloadUri))) {
 // ContentLength is -1 when the server sends none; in that case the size is enforced while
 // copying.
 if(response.ContentLength>=0&&response.ContentLength!=update.Size) throw new InvalidDataException("更新安装包大小与清单不符。");
 using(Stream input=response.GetResponseStream()) { if(input==null) throw new InvalidDataException("更新服务器没有返回安装包内容。"); using(var output=new FileStream(tempPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)) CopyAndVerify(input,output,update,progress); }
 }
 // Only a fully verified file receives the .exe name.
 File.Move(tempPath,finalPath);
 lock(gate) { downloadedPath=finalPath; downloadedUpdate=update; }
 return finalPath;
 } catch { DeleteQuietly(tempPath); DeleteQuietly(finalPath); throw; }
}
 internal void LaunchInstaller(string path){
 // The full path is compared case-insensitively with the path Download recorded, and the matching
 // update is taken for rehashing.
 AvailableUpdate update; lock(gate) { if(string.IsNullOrEmpty(downloadedPath)||!string.Equals(Path.GetFullPath(path),downloadedPath,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("安装包尚未完成校验。"); update=downloadedUpdate; }
 // The file stays open with read-only sharing while it is hashed and started, so no other handle
 // can write to it in between.
 using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { VerifyLocalFile(input,update); var startInfo=new ProcessStartInfo(path) {UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(path)}; using(var process=Process.Start(startInfo)) { if(process==null) throw new InvalidOperationException("未能启动更新安装包。"); } }
}
 /// <summary>
 /// ContentLength may be missing, so the limit is also enforced on the bytes gathered while
 /// reading.
 /// </summary>
 private byte[] ReadManifest(){ HttpWebRequest request=CreateRequest(manifestUri); using(HttpWebResponse response=GetOkResponse(request)){ if(response.ContentLength>MaxManifestBytes) throw new InvalidDataException("更新清单超过大小限制。"); using(Stream input=response.GetResponseStream()){ if(input==null) throw new InvalidDataException("更新服务器没有返回清单内容。"); using(var output=new MemoryStream()){ byte[] buffer=new byte[8192]; int count; while((count=input.Read(buffer,0,buffer.Length))>0){ if(output.Length+count>MaxManifestBytes) throw new InvalidDataException("更新清单超过大小限制。"); output.Write(buffer,0,count); } return output.ToArray(); } } } }
 /// <summary>
 /// Redirects are disabled, so a 3xx reply reaches GetOkResponse as a non-200 status and is
 /// rejected.
 /// </summary>
 private static HttpWebRequest CreateRequest(Uri uri){ ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; var request=(HttpWebRequest)WebRequest.Create(uri); request.Method="GET"; request.AllowAutoRedirect=false; request.Timeout=RequestTimeoutMs; request.ReadWriteTimeout=RequestTimeoutMs; request.UserAgent="ShallowSeaControl/Updater"; return request; }
 /// <summary>
 /// Any status other than 200 becomes an InvalidDataException once the response is disposed; for a
 /// WebException the attached response is disposed before rethrowing.
 /// </summary>
 private static HttpWebResponse GetOkResponse(HttpWebRequest request){ HttpWebResponse response; try { response=(HttpWebResponse)request.GetResponse(); } catch(WebException error){ if(error.Response!=null) error.Response.Dispose(); throw; } if(response.StatusCode==HttpStatusCode.OK) return response; HttpStatusCode status=response.StatusCode; response.Dispose(); throw new InvalidDataException("更新服务器返回 HTTP "+(int)status+"。"); }
 internal static void CopyAndVerify(Stream input,Stream output,AvailableUpdate update,Action<long,long> progress){
 // Progress is reported as (bytes so far, declared size), starting at (0, size). Each chunk is
 // checked against elapsed time and the declared size, then written and hashed. At end of stream
 // the total must equal the size exactly and the hex digest must match. Elapsed time is checked
 // only between reads, so one stalled read is bounded by ReadWriteTimeout.
 if(input==null||output==null||update==null) throw new ArgumentNullException("更新下载流或清单内容无效。"); using(SHA256 hash=SHA256.Create()) { byte[] buffer=new byte[65536]; long total=0; Stopwatch timer=Stopwatch.StartNew(); if(progress!=null) progress(0,update.Size); int count; while((count=input.Read(buffer,0,buffer.Length))>0){ if(timer.ElapsedMilliseconds>DownloadTimeoutMs) throw new TimeoutException("更新下载超过 60 分钟。"); total+=count; if(total>update.Size) throw new InvalidDataException("更新安装包超过声明大小。"); output.Write(buffer,0,count); hash.TransformBlock(buffer,0,count,buffer,0); if(progress!=null) progress(total,update.Size); } hash.TransformFinalBlock(new byte[0],0,0); if(total!=update.Size||!string.Equals(ToHex(hash.Hash),update.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新安装包大小或 SHA-256 校验失败。"); output.Flush(); }
}
 /// <summary>
 /// Checks the length and SHA-256 of the file on disk again against the values from the signed
 /// manifest.
 /// </summary>
 private static void VerifyLocalFile(Stream input,AvailableUpdate update){ if(update==null||input.Length!=update.Size) throw new InvalidDataException("更新安装包大小已改变。"); using(SHA256 hash=SHA256.Create()){ if(!string.Equals(ToHex(hash.ComputeHash(input)),update.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新安装包校验失败，已取消启动。"); } }
 private bool VerifySignature(byte[] payload,byte[] signature){
 // The key is not persisted in the key container, keys under 2048 bits are rejected, and the
 // signature is checked over the payload with SHA-256.
 using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider(new CspParameters(24) { })) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicKeyXml); if(rsa.KeySize<2048) throw new InvalidDataException("更新签名公钥长度不足。"); return rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature); }
}
 private static System.Collections.Generic.Dictionary<string,object> ParseObject(JavaScriptSerializer serializer,string json){
 // Only a JSON object yields a dictionary; arrays, scalars and malformed text all end in the same
 // InvalidDataException.
 try { var value=serializer.DeserializeObject(json) as System.Collections.Generic.Dictionary<string,object>; if(value!=null) return value; } catch(ArgumentException) {}
 throw new InvalidDataException("更新清单 JSON 无效。");
}
 private static string RequiredString(System.Collections.Generic.Dictionary<string,object> source,string name){ object value; if(!source.TryGetValue(name,out value)||!(value is string)) throw new InvalidDataException("更新清单缺少字段："+name); return (string)value; }
 /// <summary>
 /// JavaScriptSerializer yields int or long for whole numbers, so fractions and strings are
 /// rejected.
 /// </summary>
 private static long RequiredSize(System.Collections.Generic.Dictionary<string,object> source,string name){ object value; if(!source.TryGetValue(name,out value)||!(value is int)&&!(value is long)) throw new InvalidDataException("更新清单大小字段无效。"); return Convert.ToInt64(value); }
 /// <summary>
 /// The text-length check is a loose cap applied before decoding; the decoded result must then hold
 /// between 1 and maxBytes bytes.
 /// </summary>
 private static byte[] DecodeBase64(string value,int maxBytes,string name){ if(value.Length>maxBytes*2) throw new InvalidDataException(name+"超过大小限制。"); try { byte[] bytes=Convert.FromBase64String(value); if(bytes.Length>0&&bytes.Length<=maxBytes) return bytes; } catch(FormatException) {} throw new InvalidDataException(name+"无效。"); }
 /// <summary>
 /// The throwing UTF-8 decoder turns invalid byte sequences into an error instead of replacement
 /// characters.
 /// </summary>
 private static string DecodeUtf8(byte[] bytes){ try { return new UTF8Encoding(false,true).GetString(bytes); } catch(DecoderFallbackException) { throw new InvalidDataException("更新清单不是有效的 UTF-8。"); } }
 /// <summary>
 /// Besides non-HTTPS URIs, this rejects any URI that carries user info or a fragment.
 /// </summary>
 private static bool IsAllowedHttpsUri(Uri uri){ return uri.IsAbsoluteUri&&uri.Scheme==Uri.UriSchemeHttps&&string.IsNullOrEmpty(uri.UserInfo)&&string.IsNullOrEmpty(uri.Fragment); }
 /// <summary>
 /// Only host and port are compared, because both URIs are already known to be HTTPS.
 /// </summary>
 private static bool IsSameOrigin(Uri first,Uri second){ return string.Equals(first.IdnHost,second.IdnHost,StringComparison.OrdinalIgnoreCase)&&first.Port==second.Port; }
 private static Version NormalizeVersion(Version version){ return new Version(version.Major,version.Minor,Math.Max(0,version.Build),Math.Max(0,version.Revision)); }
 private static bool IsSha256(string value){ if(value.Length!=64) return false; foreach(char ch in value) { if((ch<'0'||ch>'9')&&(ch<'A'||ch>'F')) return false; } return true; }
 private static string ToHex(byte[] bytes){ return BitConverter.ToString(bytes).Replace("-",""); }
 /// <summary>
 /// Delete errors are swallowed so cleanup cannot hide the original exception.
 /// </summary>
 private static void DeleteQuietly(string path){ try { if(File.Exists(path)) File.Delete(path); } catch(IOException) {} catch(UnauthorizedAccessException) {} }
}
}
