/*
 * Keeps the menu state in static fields: the screen cur shows, the highlighted row pos, and
 * whether a save name is being typed. KeyProc takes one key at a time. It either opens the menu,
 * records the key in cbuf for Code, or moves, selects and slides within the current screen, and
 * Select starts games, loads and saves. Draw renders only while Open, and Act advances the skull
 * blink counter. Init fetches the menu pictures, so it must run once the resources are loaded.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// The menus over the title and the game, and the cheat codes typed while no menu is open.
public static class Menu {
public static bool Open=false;

/// <summary>
/// These are the screen numbers, which are also indices into labels.
/// </summary>
const int MnMain=0,MnNew=1,MnLoad=2,MnSave=3,MnOpt=4,MnQuit=5;
/// <summary>
/// The load and save screens have 7 rows whose text comes from savNames, and the quit screen has
/// none because KeyProc handles it before using labels.
/// </summary>
static readonly string[][] labels={
	new string[]{"NEW GAME","LOAD GAME","SAVE GAME","OPTIONS","QUIT"},
	new string[]{"ONE PLAYER","TWO PLAYERS","DEATHMATCH"},
	new string[7], new string[7],
	new string[]{"SOUND VOLUME","MUSIC VOLUME"},
	new string[0]
};
static int cur=MnMain, pos=0, skullT=0;
static VgaImage skull1, skull2, thL, thM, thO, thR, lsL, lsC, lsR;
static string[] savNames=new string[7];
static bool[] savOk=new bool[7];
static bool edit=false;
static string editName="";
static string cbuf=""; // the last keys typed outside the menu

static VgaImage Pic(string name){ int id=Wad.FindRes(name); return id<0?null:Res.Img(id); }

public static void Init(){
	skull1=Pic("M_SKULL1"); skull2=Pic("M_SKULL2");
	thL=Pic("M_THERML"); thM=Pic("M_THERMM"); thO=Pic("M_THERMO"); thR=Pic("M_THERMR");
	lsL=Pic("M_LSLEFT"); lsC=Pic("M_LSCNTR"); lsR=Pic("M_LSRGHT");
	Open=false; edit=false; cbuf="";
}

static void SetMenu(int m){
	cur=m; pos=0; edit=false;
	// The slot names and savOk are fetched each time the load or save screen opens.
	if(m==MnLoad||m==MnSave) Game.GetSavNames(out savNames,out savOk);
}

// one key per step; the menu takes it, so Kbd.LastKey is cleared
public static void KeyProc(int k){
	Kbd.LastKey=0;
	// F11 and F12 work whether or not the menu is open.
	if(k==Kbd.SDLK_F11){ Program.ToggleFullscreen(); return; }
	if(k==Kbd.SDLK_F12){ if(Config.ScreenshotEnabled) Program.Screenshot(); return; }
	if(!Open){
		// Escape opens the menu anywhere, and on the title screen Return and Space do too.
		if(k==Kbd.SDLK_ESCAPE || Game.State==Game.GsTitle && (k==Kbd.SDLK_RETURN||k==Kbd.SDLK_SPACE)){ SetMenu(MnMain); Open=true; return; }
		// Printable keys are kept for Code, and only the last 16 characters are kept.
		if(k>=32 && k<127){ cbuf+=(char)k; if(cbuf.Length>16) cbuf=cbuf.Substring(cbuf.Length-16); }
		return;
	}
	if(edit){ EditKey(k); return; }
	if(cur==MnQuit){
		if(k=='y'){ Log.Info("quit from the menu"); Environment.Exit(0); }
		if(k=='n'||k==Kbd.SDLK_ESCAPE) SetMenu(MnMain);
		return;
	}
	int n=labels[cur].Length;
	switch(k){
	case Kbd.SDLK_ESCAPE: if(cur==MnMain) Open=false; else SetMenu(MnMain); break;
	// Moving up from the first row wraps to the last, so with 5 rows pos 0 goes to 4.
	case Kbd.SDLK_UP: case Kbd.SDLK_KP8: if(--pos<0) pos=n-1; break;
	case Kbd.SDLK_DOWN: case Kbd.SDLK_KP2: case Kbd.SDLK_KP5: if(++pos>=n) pos=0; break;
	case Kbd.SDLK_LEFT: case Kbd.SDLK_KP4: Slide(-8); break;
	case Kbd.SDLK_RIGHT: case Kbd.SDLK_KP6: Slide(8); break;
	case Kbd.SDLK_RETURN: case Kbd.SDLK_KP_ENTER: case Kbd.SDLK_SPACE: Select(); break;
	}
}

static void Select(){
	switch(cur){
	case MnMain:
		// The save row works only while a game is running; otherwise the key does nothing.
		if(pos==0) SetMenu(MnNew);
		else if(pos==1) SetMenu(MnLoad);
		else if(pos==2){ if(Game.State==Game.GsGame) SetMenu(MnSave); }
		else if(pos==3) SetMenu(MnOpt);
		else SetMenu(MnQuit);
		break;
	case MnNew:
		Open=false;
		// Row 0 is one player, row 1 is two players, and row 2 is deathmatch with two players.
		Game.TwoPl=pos!=0; Game.Dm=pos==2;
		// A positive Game.Warp picks the starting map.
		Game.Map=Game.Warp>0?Game.Warp:1;
		Player.Reset();
		Game.Start();
		break;
	case MnLoad:
		// Slots not marked in savOk are skipped, and the menu stays open.
		if(!savOk[pos]) break;
		Open=false;
		Game.LoadSavedGame(pos);
		break;
	// Saving starts by editing the slot's current name, and EditKey finishes it.
	case MnSave: edit=true; editName=savNames[pos]; break;
	}
}

static void Slide(int d){
	if(cur!=MnOpt) return;
	// Each left or right press changes the volume by 8, and Sound.Volume and Music.Volume receive
	// the raw sum.
	if(pos==0) Sound.Volume(Sound.SndVol+d); else Music.Volume(Music.MusVol+d);
}

// typing a save name into the slot
static void EditKey(int k){
	if(k==Kbd.SDLK_ESCAPE){ edit=false; return; }
	// Enter saves to the highlighted slot and closes the menu, while Escape only stops the
	// editing.
	if(k==Kbd.SDLK_RETURN||k==Kbd.SDLK_KP_ENTER){ edit=false; Open=false; Game.SaveGame(pos,editName); return; }
	if(k==Kbd.SDLK_BACKSPACE){ if(editName.Length>0) editName=editName.Substring(0,editName.Length-1); return; }
	// Names are upper-cased and limited to 20 characters.
	if(k>=32 && k<127 && editName.Length<20) editName+=char.ToUpperInvariant((char)k);
}

public static bool Act(){
	if(!Open) return false;
	skullT++;
	return true;
}

// the codes typed during the game; in deathmatch only when Game.Cheat allows them
public static void Code(){
	if(cbuf.Length==0) return;
	// In deathmatch without Game.Cheat the buffer is dropped, so codes cannot build up.
	if(Game.Dm && !Game.Cheat){ cbuf=""; return; }
	string b=cbuf;
	PlayerData[] pl=Game.TwoPl?new PlayerData[]{Game.Pl1,Game.Pl2}:new PlayerData[]{Game.Pl1};
	// Codes are matched at the end of the buffer, so other keys may come before them, and the
	// first match in this order wins.
	if(b.EndsWith("ujhtw",StringComparison.Ordinal)) Player.Immortal=true;
	else if(b.EndsWith("tank",StringComparison.Ordinal)) foreach(var p in pl){ p.Life=200; p.Armor=200; }
	else if(b.EndsWith("rambo",StringComparison.Ordinal)) foreach(var p in pl){ p.Ammo=p.Shel=p.Rock=p.Cell=p.Fuel=30000; p.Wpns=2047; }
	else if(b.EndsWith("bullfrog",StringComparison.Ordinal)) Player.Jump=20;
	else if(b.EndsWith("formula1",StringComparison.Ordinal)) Player.Run=24;
	else if(b.EndsWith(",tksqjhtk",StringComparison.Ordinal)) Player.Fly=true;
	else if(b.EndsWith("cbvcbv",StringComparison.Ordinal)) Switches.OpenDoors();
	else if(b.EndsWith("goodbye",StringComparison.Ordinal)) Game.Exit=1;
	else if(b.Length>=9 && b.Substring(b.Length-9,7)=="gjitkyf" && char.IsDigit(b[b.Length-2]) && char.IsDigit(b[b.Length-1])){
		// The map code ends in two digits: digits 0 and 7 give map 7, which starts only if a MAP07
		// resource exists.
		int m=(b[b.Length-2]-'0')*10+b[b.Length-1]-'0';
		if(m>0 && Wad.FindRes("MAP"+m.ToString("00"))>=0){ Game.Map=m; Game.Start(); }
	} else return;
	// The buffer is cleared only after a code matched; otherwise it keeps collecting keys.
	cbuf="";
}

// a volume slider: 17 steps of 8 over 0..128
static void Thermo(int x,int y,int v){
	Vga.Spr(x,y,thL);
	for(int i=0;i<17;i++) Vga.Spr(x+6+i*8,y,thM);
	Vga.Spr(x+6+17*8,y,thR);
	// The marker moves 8 pixels for every 8 of volume, so a volume of 64 puts it at x+8+64.
	Vga.Spr(x+8+v/8*8,y,thO);
}

public static bool Draw(){
	if(!Open) return false;
	// The skull switches picture every 8 ticks of skullT.
	VgaImage skull=(skullT&8)!=0?skull2:skull1;
	switch(cur){
	case MnLoad: case MnSave:
		Misc.Gotoxy(90,12); Misc.PrintBf(cur==MnLoad?"LOAD GAME":"SAVE GAME");
		for(int i=0;i<7;i++){
			int y=36+i*20;
			Vga.Spr(56,y,lsL);
			for(int j=0;j<24;j++) Vga.Spr(64+j*8,y,lsC);
			Vga.Spr(64+24*8,y,lsR);
			// The slot being edited shows the typed name with an underscore as a cursor.
			Misc.Gotoxy(66,y+4); Misc.PrintSf(edit&&i==pos?editName+"_":savNames[i]);
		}
		Vga.Spr(30,33+pos*20,skull);
		break;
	case MnQuit:
		Misc.Gotoxy(56,92); Misc.PrintBf("QUIT GAME? Y/N");
		break;
	default:
		// The options screen spaces its rows 36 pixels apart, so a slider fits under each label.
		int step=cur==MnOpt?36:20;
		for(int i=0;i<labels[cur].Length;i++){
			Misc.Gotoxy(88,60+i*step); Misc.PrintBf(labels[cur][i]);
			if(cur==MnOpt) Thermo(88,76+i*step,i==0?Sound.SndVol:Music.MusVol);
		}
		Vga.Spr(60,57+pos*step,skull);
		break;
	}
	return true;
}
} }
