/*
 * Fades a faint silhouette in and out at the right edge of the main menu while the client is in no
 * Photon room. Update rescans for the menu page each second and starts a 20-second timer when the
 * menu appears. When the timer expires, it loads the texture once, stamps appeared and schedules
 * the next visit 55 to 85 seconds later, and OnGUI draws from that stamp. Any exception in Update
 * sets broken, which stops both methods for good.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace PeakStalker;

public sealed class MainMenuHaunting : MonoBehaviour
{
    ConfigEntry<bool> enabledSetting;
    Texture2D shadow; MainMenuMainPage page; float nextScan, nextVisit, appeared = -100f;
    bool wasMenu, broken;
    public void Initialize(ConfigFile config){enabledSetting=config.Bind("MainMenu","SubtleHaunting",true,"A faint silhouette slowly appears at the far right edge of the main menu after 20 seconds. No flashes or menu sounds.");}
    void Update()
    {
        if(broken||enabledSetting==null)return;
        try{
            if(Time.unscaledTime>=nextScan){nextScan=Time.unscaledTime+1f;page=FindFirstObjectByType<MainMenuMainPage>();}
            bool inMenu=enabledSetting.Value&&!PhotonNetwork.InRoom&&page&&page.isActiveAndEnabled&&page.gameObject.activeInHierarchy;
            // Leaving resets the wait, and appeared = -100 makes OnGUI's age exceed 12, so nothing
            // draws.
            if(!inMenu){wasMenu=false;appeared=-100f;return;}
            if(!wasMenu){wasMenu=true;nextVisit=Time.unscaledTime+20f;}
            if(Time.unscaledTime>=nextVisit){Load();appeared=Time.unscaledTime;nextVisit=appeared+UnityEngine.Random.Range(55f,85f);}
        }catch(Exception ex){broken=true;Debug.LogWarning("Menu haunting disabled safely: "+ex);}
    }
    void Load()
    {
        if(shadow)return;
        using(Stream s=GetType().Assembly.GetManifestResourceStream("PeakStalker.MenuShadow.png"))
        {
            byte[] bytes=new BinaryReader(s).ReadBytes((int)s.Length);
            shadow=new Texture2D(2,2,TextureFormat.RGBA32,false);
            var load=typeof(ImageConversion).GetMethod("LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)});
            if(!(bool)load.Invoke(null,new object[]{shadow,bytes,false}))throw new Exception("Menu silhouette decoding failed");
        }
    }
    void OnGUI()
    {
        if(broken||!wasMenu||!shadow||!page||!page.isActiveAndEnabled||PhotonNetwork.InRoom)return;
        float age=Time.unscaledTime-appeared;
        if(age<0f||age>12f)return;
        // Fades in over 3 seconds and out over the last 5, peaking at 0.13 alpha between ages 3
        // and 7.
        float alpha=Mathf.SmoothStep(0,1,age/3f)*Mathf.SmoothStep(0,1,(12-age)/5f)*.13f;
        var oldColor=GUI.color; int oldDepth=GUI.depth;
        try{
            GUI.depth=1000; GUI.color=new Color(1,1,1,alpha);
            float height=Screen.height*.68f,width=height*.50f;
            // x leaves 28% of the silhouette past the right screen edge, and its width is half its
            // height.
            GUI.DrawTexture(new Rect(Screen.width-width*.72f,Screen.height-height,width,height),shadow,ScaleMode.StretchToFill,true);
        }finally{GUI.color=oldColor;GUI.depth=oldDepth;}
    }
    void OnDestroy(){if(shadow)Destroy(shadow);}
}
