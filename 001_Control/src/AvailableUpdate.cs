using System;

namespace ShallowSeaControl {
/// <summary>
/// Immutable result of an update check. Every property is set once by the constructor and never
/// changes afterwards.
/// </summary>
internal sealed class AvailableUpdate {
 internal Version Version{get;private set;} internal string Notes{get;private set;} internal Uri DownloadUri{get;private set;} internal string Sha256{get;private set;} internal long Size{get;private set;}
 internal AvailableUpdate(Version version,string notes,Uri downloadUri,string sha256,long size){ Version=version; Notes=notes; DownloadUri=downloadUri; Sha256=sha256; Size=size; }
}
}
