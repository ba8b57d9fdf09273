/*
 * Returns the first folder that contains index.html, checking in turn a ShallowSeaWallpaper
 * sibling of the panel folder, the rooted LivelyWallpaperPath in install-state.json and
 * LivelyBridge's WallpaperDirectory; otherwise it returns null.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace ShallowSeaControl {
 internal static class PanelWallpaperLocator {
 internal static string FindWallpaperFolder(){
 string panelRoot=AppDomain.CurrentDomain.BaseDirectory;
 string sibling=Path.GetFullPath(Path.Combine(panelRoot,"..","ShallowSeaWallpaper"));
 if(File.Exists(Path.Combine(sibling,"index.html"))) return sibling;
 string installState=Path.Combine(panelRoot,"install-state.json");
 // Any read or parse error is ignored so the lookup falls through to the next source.
 if(File.Exists(installState)) { try { var value=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(installState)); object wallpaper; if(value!=null&&value.TryGetValue("LivelyWallpaperPath",out wallpaper)) { string candidate=Convert.ToString(wallpaper); if(Path.IsPathRooted(candidate)&&File.Exists(Path.Combine(candidate,"index.html"))) return candidate; } } catch {} }
 string managed=new LivelyBridge().WallpaperDirectory; if(managed!=null&&File.Exists(Path.Combine(managed,"index.html"))) return managed; return null;
}
}
}
