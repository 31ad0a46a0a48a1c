/*
 * Holds the top-level game state machine: title, intermission, gameplay, end screens and video
 * states. Act advances one tick and Draw renders the current state. Start loads a map by number
 * and resets per-level values, while LoadSavedGame restores them from a slot file instead. Save
 * files hold a 24-byte name, a version short of 3, then fields that SaveOne and LoadOne write and
 * read in the same fixed order. LoadMap walks a level's tagged blocks through LoadBlock, and Init
 * must run first because it allocates every subsystem and loads the screen images and teleport
 * sound.
 */
using System;
using System.IO;
using System.Text;
using RALMENEX.Engine;

namespace RALMENEX.Game {
public static class Game {
/// <summary>
/// Starting value of StateTimer, and the item respawn timer Start sets in deathmatch.
/// </summary>
const int Getime = 1092;

public static bool TwoPl=false, Dm=false;
public static int State=GsTitle;
/// <summary>
/// Exit becomes 1 on a normal exit and 2 on a secret exit; Act checks it at the end of each tick.
/// Map is the level number, loaded as "MAP" plus two digits.
/// </summary>
public static int Exit=0, Map=1, Warp=0;

public static bool MusicRandom=true;
public static int MusicTime=3, MusicFade=5;
/// <summary>
/// Fixed 8-byte, zero-padded track name, overwritten by a map's music block or by a loaded save and
/// saved as-is.
/// </summary>
public static byte[] MusicName=new byte[8]{77,69,78,85,0,0,0,0}; // "MENU"

public static bool Cheat=false;

public static int StateTimer=Getime;
public static uint Time;

/// <summary>
/// DmPNum is how many DmPos entries are filled; DmPl1P and DmPl2P index the spot each player last
/// used, which RespawnPlayer toggles or avoids.
/// </summary>
public static int DmPNum, DmPl1P, DmPl2P;
public struct Pos { public int X,Y,D; }
public static readonly Pos[] DmPos=new Pos[100];
public static readonly PlayerData Pl1=new PlayerData(), Pl2=new PlayerData();

static VgaImage[] scrnH; // TITLEPIC, INTERPIC, ENDPIC
static Res.Locked telepsnd;

/// <summary>
/// Draw skips frames while Trans is nonzero, and Act clears it at the start of every tick.
/// </summary>
public static int Trans=0, TransT=0; // screen transition

public const int GsTitle=0,GsGame=1,GsInter=2,GsDarken=3,GsEndAnim=4,GsEnd2Anim=5,GsEndScr=6,GsBVideo=7,GsEVideo=8,GsEnd3Anim=9;

static readonly MapBlock blk=new MapBlock();
/// <summary>
/// Flipped every two-player tick so neither player always acts first.
/// </summary>
static bool pcnt;
public const int PlFlash=90;

/// <summary>
/// Changes state without a transition if either the old or the new state is an animation or video
/// state. Example: GsInter to GsGame sets Trans=1 and TransT=0, while GsEndAnim to GsEndScr only
/// sets State.
/// </summary>
static void SetTrans(int st){
	if(State==GsDarken||State==GsEndAnim||State==GsEnd2Anim||State==GsBVideo||State==GsEVideo||State==GsEnd3Anim){ State=st; return; }
	State=st;
	if(st==GsDarken||st==GsEndAnim||st==GsEnd2Anim||st==GsBVideo||st==GsEVideo||st==GsEnd3Anim) return;
	Trans=1; TransT=0;
}

// --- save/load (v3) ------------------------------------------------------
static void SaveOne(BinWriter w){
	w.Byte(TwoPl?1:0); w.Byte(Dm?1:0);
	w.Byte((byte)Exit); w.Byte((byte)Map);
	w.Int((int)Time);
	w.Int(DmPl1P); w.Int(DmPl2P); w.Int(DmPNum);
	// Only the first DmPNum spots are written, capped at 100; DmPNum goes first because LoadOne
	// needs it to know how many spots to read.
	for(int i=0;i<DmPNum && i<DmPos.Length;i++){ w.Int(DmPos[i].X); w.Int(DmPos[i].Y); w.Byte((byte)DmPos[i].D); }
	w.Byte(Cheat?1:0);
	w.Bytes(MusicName);
	// The stream has no tags, so this subsystem order must match LoadOne exactly.
	World.Save(w);
	Dots.Save(w); Smoke.Save(w); Fx.Save(w); Items.Save(w);
	Monsters.Save(w); Player.Save(w); Switches.Save(w); Weapons.Save(w);
}
static void LoadOne(BinReader r){
	TwoPl=r.Byte()!=0; Dm=r.Byte()!=0;
	Exit=r.Byte(); Map=r.Byte();
	Time=(uint)r.Int();
	DmPl1P=r.Int(); DmPl2P=r.Int(); DmPNum=r.Int();
	for(int i=0;i<DmPNum && i<DmPos.Length;i++) DmPos[i]=new Pos{ X=r.Int(), Y=r.Int(), D=r.Byte() };
	Cheat=r.Byte()!=0;
	r.ReadInto(MusicName);
	World.Load(r);
	Dots.Load(r); Smoke.Load(r); Fx.Load(r); Items.Load(r);
	Monsters.Load(r); Player.Load(r); Switches.Load(r); Weapons.Load(r);
}

public static void SaveGame(int slot, string name){
	var w=new BinWriter();
	// Truncating or zero-padding the name to 24 bytes keeps the version short at offset 24, where
	// LoadGame and GetSavNames look for it.
	byte[] nm=new byte[24];
	byte[] b=Encoding.GetEncoding(1251).GetBytes(name??"");
	Array.Copy(b,nm,Math.Min(24,b.Length));
	w.Bytes(nm);
	w.Short(3);
	SaveOne(w);
	File.WriteAllBytes(SavePath(slot),w.ToArray());
}
// returns false on mismatch
public static bool LoadGame(int slot){
	var p=SavePath(slot);
	if(!File.Exists(p)) return false;
	// The reader starts at offset 24, past the name field.
	var r=new BinReader(File.ReadAllBytes(p),24);
	// Any version but 3 is rejected before game state is touched.
	if(r.Short()!=3) return false;
	LoadOne(r);
	return true;
}
public static string SavePath(int slot){
	var dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Storage","Saves");
	Directory.CreateDirectory(dir);
	return Path.Combine(dir,"savgame"+slot+".dat");
}
public static void GetSavNames(out string[] names, out bool[] ok){
	names=new string[7]; ok=new bool[7];
	for(int i=0;i<7;i++){
		names[i]=""; ok[i]=false;
		var p=SavePath(i);
		if(!File.Exists(p)) continue;
		byte[] d=File.ReadAllBytes(p);
		// Files under 26 bytes cannot hold both name and version, so the slot stays blank and not
		// ok.
		if(d.Length<26) continue;
		names[i]=Encoding.GetEncoding(1251).GetString(d,0,24).TrimEnd('\0');
		// ok only reflects the version field; the rest of the file is not checked here.
		ok[i]=BitConverter.ToInt16(d,24)==3;
	}
}

// ---- map blocks --------------------------------------------------------
public static bool LoadBlock(byte[] d, ref int pos, MapBlock b){
	// A music block copies 8 bytes into MusicName; with MusicRandom on, Wad.RandMus chooses the
	// name actually loaded.
	if(b.T==7){ // Music
		Buffer.BlockCopy(d,pos,MusicName,0,8); pos+=8;
		string nm=Latin1(MusicName);
		if(MusicRandom) nm=Wad.RandMus(nm);
		Music.Load(nm);
		return true;
	}
	// World.Load moves pos itself, whereas Items and Switches read from a separate reader, so pos
	// is advanced by the block size here.
	if(World.Load(d,ref pos,b)) return true;
	if(Items.Load(new BinReader(d,pos),b)){ pos+=b.Sz; return true; }
	if(Switches.Load(new BinReader(d,pos),b)){ pos+=b.Sz; return true; }
	return false;
}
/// <summary>
/// Decodes the bytes before the first zero, or the whole array if it has no zero.
/// </summary>
static string Latin1(byte[] b){ int n=0; while(n<b.Length && b[n]!=0) n++; return Encoding.GetEncoding(28591).GetString(b,0,n); }

public static void LoadMap(string name){
	World.Init();
	byte[] d=Wad.LoadRes(Wad.GetResId(name));
	// A level must be at least 10 bytes long, start with the 6-character signature and have byte
	// 26 at offset 6; blocks begin at offset 10.
	if(d.Length<10 || Encoding.GetEncoding(28591).GetString(d,0,6)!="Doom2D" || d[6]!=26) throw new Fatal(name+" не является уровнем");
	int p=10;
	// Each block has an 8-byte header of short type, short subtype and int size. Type 0 ends the
	// map, type -1 is skipped by size, and any other type must be accepted by LoadBlock or loading
	// fails.
	while(p+8<=d.Length){
		blk.T=BitConverter.ToInt16(d,p); blk.St=BitConverter.ToInt16(d,p+2); blk.Sz=BitConverter.ToInt32(d,p+4);
		p+=8;
		if(blk.T==0) break;
		if(blk.T==-1){ p+=blk.Sz; continue; }
		int next=p+blk.Sz;
		if(!LoadBlock(d,ref p,blk)) throw new Fatal(string.Format("Неизвестный блок {0}({1}) в уровне {2}",blk.T,blk.St,name));
		// Jumps to the block end from its header, however much LoadBlock actually read.
		p=next;
	}
}

public static void Init(){
	scrnH=new VgaImage[3];
	scrnH[0]=Res.Img(Wad.GetResId("TITLEPIC"));
	scrnH[1]=Res.Img(Wad.GetResId("INTERPIC"));
	scrnH[2]=Res.Img(Wad.GetResId("ENDPIC"));
	telepsnd=Misc.GetSnd("TELEPT");
	World.LoadLightning();
	Dots.Alloc(); Smoke.Alloc(); Fx.Alloc(); Weapons.Alloc(); Items.Alloc();
	Switches.Alloc(); Player.Alloc(); Monsters.Alloc();
	Misc.InitSt();
	Menu.Init();
	Controls.Apply(1);
	// ActPlayer compares the negated Id with the remote player number, so Pl1 counts as player 1
	// and Pl2 as player 2.
	Pl1.Id=-1; Pl2.Id=-2;
	Pl1.Color=112; Pl2.Color=96;
	Trans=0;
}

public static void Start(){
	Music.Free();
	// For example, Map=5 loads "MAP05".
	LoadMap("MAP"+Map.ToString("00"));
	SetTrans(GsGame);
	Vga.SetRect(0,Vga.SCRW,0,Vga.SCRH);
	Vga.Clr(0,Vga.SCRW,0,Vga.SCRH,0);
	if(TwoPl){
		// WO is the vertical offset of a view; in two-player mode the status area is cleared at 0
		// and again at half the screen height.
		World.WO=0; Misc.ClrSt();
		World.WO=Vga.SCRH/2; Misc.ClrSt();
	} else { World.WO=0; Misc.ClrSt(); }
	Pl1.DrawSt=255;
	if(TwoPl) Pl2.DrawSt=255;
	Exit=0;
	// Only deathmatch starts the item respawn timer.
	Items.RTime=Dm?Getime:0;
	Player.Immortal=false; Player.Jump=10;
	Time=0;
	World.LtTime=1000; World.LtForce=true;
	// A single player gets 3 lives at each level start, while two-player lives carry over.
	if(!TwoPl) Pl1.Lives=3;
	// Builds the same Bmap marks that Act rebuilds each tick: the field cleared with 14, the
	// players marked with 2 and 4, then the monsters.
	Bmap.RemapFld(); Bmap.Clear(14);
	Bmap.Mark(Pl1.O,2);
	if(TwoPl) Bmap.Mark(Pl2.O,4);
	Monsters.Mark();
	Music.Start(MusicTime);
}

public static void LoadSavedGame(int slot){
	Music.Free();
	World.Init();
	// If loading fails, World is already reset and music freed, but State is left unchanged.
	if(!LoadGame(slot)) return;
	// Saved music is reloaded by name, without random substitution.
	Music.Load(Latin1(MusicName));
	SetTrans(GsGame);
	Vga.SetRect(0,Vga.SCRW,0,Vga.SCRH);
	Vga.Clr(0,Vga.SCRW,0,Vga.SCRH,0);
	if(TwoPl){
		World.WO=0; Misc.ClrSt();
		World.WO=Vga.SCRH/2; Misc.ClrSt();
	} else { World.WO=0; Misc.ClrSt(); }
	Pl1.DrawSt=255;
	if(TwoPl) Pl2.DrawSt=255;
	Bmap.RemapFld(); Bmap.Clear(14);
	Bmap.Mark(Pl1.O,2);
	if(TwoPl) Bmap.Mark(Pl2.O,4);
	Monsters.Mark();
	Music.Start(MusicTime);
}

// ---- Gm_Act ------------------------------------------------------------
public static void Act(){
	Trans=0;
	// Outside a network session, a menu that takes the tick stops everything else; title and end
	// screen only ever run the menu.
	if(!RALMENEX.Net.NetInput.Active && Menu.Act()) return;
	switch(State){
	case GsTitle: case GsEndScr: return;
	case GsInter:
		// Start loads whatever Map the exit code already advanced to.
		if(Kbd.Down(Key.Space)||Kbd.Down(Key.Enter)||Kbd.Down(Key.KpEnter)) Start();
		return;
	}
	// lightning
	if(World.SkyType==2){
		// LtTime counts up past LtDelay, then each tick has a 1-in-32 chance to strike. A strike
		// resets LtTime to minus LtHitTime, and the LtForce flag set by Start makes the first tick
		// strike at once.
		if(World.LtTime>World.LtDelay || World.LtForce){
			if((Glob.Rand(32)&31)==0 || World.LtForce){
				World.LtForce=false;
				World.LtTime=-World.LtHitTime;
				World.LtType=Glob.Rand(2);
				World.LtSide=Glob.Rand(2)&1;
				World.LtYPos=Glob.Rand(32)&31;
				Misc.Sound(World.LtSnd(Glob.Rand(2)&1),128);
			}
		} else World.LtTime++;
	}
	Time++;

	// Hit accumulators are cleared before anything this tick can damage the players; Player.Damage
	// applies them further down.
	Pl1.Hit=0; Pl1.HitO=-3;
	if(TwoPl){ Pl2.Hit=0; Pl2.HitO=-3; }
	Menu.Code();
	World.Act();
	Items.Act();
	Switches.Act();
	if(TwoPl){
		if(pcnt){ ActPlayer(Pl1); ActPlayer(Pl2); }
		else { ActPlayer(Pl2); ActPlayer(Pl1); }
		pcnt=!pcnt;
	} else ActPlayer(Pl1);
	Monsters.Act();
	// Bmap is rebuilt after monsters move, so weapons act on current positions.
	if(Bmap.NeedRemap) Bmap.RemapFld();
	Bmap.Clear(14);
	Bmap.Mark(Pl1.O,2);
	if(TwoPl) Bmap.Mark(Pl2.O,4);
	Monsters.Mark();
	Weapons.Act();
	Dots.Act(); Smoke.Act(); Fx.Act();
	if(TwoPl){
		Player.Damage(Pl1); Player.Damage(Pl2);
		if((Pl1.F&2)==0 && Pl1.Pain!=0) Player.Cry(Pl1);
		if((Pl2.F&2)==0 && Pl2.Pain!=0) Player.Cry(Pl2);
		// Pain falls by 5 per tick; a result below zero is clamped to 0 and flag value 2 is
		// cleared. Example: Pain 3 becomes -2, then 0.
		if((Pl1.Pain-=5)<0){ Pl1.Pain=0; Pl1.F&=253; }
		if((Pl2.Pain-=5)<0){ Pl2.Pain=0; Pl2.F&=253; }
	} else {
		Player.Damage(Pl1);
		if((Pl1.F&2)==0 && Pl1.Pain!=0) Player.Cry(Pl1);
		if((Pl1.Pain-=5)<0){ Pl1.Pain=0; Pl1.F&=253; }
	}

	// Beating map 19 leads to the end animation, maps 31 and 32 return to 16, and any other map
	// advances by one. Example: map 7 leads to the intermission before map 8.
	if(Exit==1){ // normal exit
		if(Map==19) State=GsEndAnim; // beat the game
		else {
			if(Map==31||Map==32) Map=16; else Map++;
			SetTrans(GsInter);
		}
		Music.Free();
		// After map 19, State is GsEndAnim, so an empty track is loaded at volume 128 instead of
		// the intermission music.
		if(State==GsInter) Music.Load("INTERMUS");
		else { Music.Load(""); Music.Volume(128); }
		Music.Start(0);
		return;
	}
	if(Exit==2){ // secret exit
		// Secret exit: map 31 goes to 32, 32 goes to 16, and any other map goes to 31.
		Map=Map==31?32:Map==32?16:31; SetTrans(GsInter);
		Music.Free(); Music.Load("INTERMUS"); Music.Start(0);
	}
}

static void ActPlayer(PlayerData p){
	// When a network session holds remote input for this player's number, the keyboard state is
	// swapped for the remote bits during Player.Act, then restored for local play.
	if(RALMENEX.Net.NetInput.Session!=null && RALMENEX.Net.NetInput.HasRemoteInput && -p.Id==RALMENEX.Net.NetInput.RemotePlayer){
		Kbd.ApplyRemote(-p.Id, RALMENEX.Net.NetInput.RemoteBits);
		Player.Act(p);
		Kbd.RestoreLocal();
		return;
	}
	Player.Act(p);
}

public static void RespawnPlayer(PlayerData p){
	// With two spots, each player alternates between spots 0 and 1 by XOR. Example: DmPl1P=0
	// respawns Pl1 at spot 1.
	if(DmPNum==2){ // two spots in DM
		int spot;
		if(p==Pl1){ DmPl1P^=1; spot=DmPl1P; } else { DmPl2P^=1; spot=DmPl2P; }
		p.O.X=DmPos[spot].X; p.O.Y=DmPos[spot].Y; p.D=DmPos[spot].D;
		Fx.Tfog(DmPos[spot].X,DmPos[spot].Y);
		Misc.Sound(telepsnd,128);
	} else {
		// Random picks repeat until the spot differs from both players' last spots, and the choice
		// is then recorded for this player.
		int r; do { r=Glob.Rand(DmPNum); } while(r==DmPl1P || r==DmPl2P);
		p.O.X=DmPos[r].X; p.O.Y=DmPos[r].Y; p.D=DmPos[r].D;
		if(p==Pl1) DmPl1P=r; else DmPl2P=r;
		Fx.Tfog(DmPos[r].X,DmPos[r].Y);
		Misc.Sound(telepsnd,128);
	}
}

// ---- Gm_Draw -----------------------------------------------------------
static void DrawView(PlayerData p){
	// LookY is clamped to a quarter of the screen height either way; the camera sits 12 above the
	// player plus that offset.
	if(p.LookY<-Vga.SCRH/4) p.LookY=-Vga.SCRH/4; else if(p.LookY>Vga.SCRH/4) p.LookY=Vga.SCRH/4;
	World.WX=p.O.X; World.WY=p.O.Y-12+p.LookY;
	World.Draw();
	Player.DrawSt(p);
}
/// <summary>
/// Returns 1 while at least PlFlash ticks remain, then switches every 9 ticks. Example: t=20 gives
/// 20/9=2, even, so 1; t=10 gives 1, odd, so 0.
/// </summary>
static int GetPuSt(int t){ if(t>=PlFlash) return 1; return((t/9)&1)!=0? 0:1; }

static void PlInfo(PlayerData p,int y){
	// kpm in tenths
	uint kp=(uint)(p.Kills*10920/(int)(Time==0?1u:Time));
	Misc.Gotoxy(25,y); Misc.PrintBf("KILLS");
	Misc.Gotoxy(25,y+15); Misc.PrintBf("KPM");
	Misc.Gotoxy(25,y+30); Misc.PrintBf("SECRETS {0} / {1}",p.Secrets,Switches.Secrets);
	Misc.Gotoxy(255,y); Misc.PrintBf("{0}",p.Kills);
	Misc.Gotoxy(255,y+15); Misc.PrintBf("{0}.{1}",kp/10,kp%10);
}

public static void Draw(){
	if(Trans!=0) return;
	switch(State){
	case GsDarken: case GsEndAnim: case GsEnd2Anim: case GsBVideo: case GsEVideo: case GsEnd3Anim: return;
	case GsTitle: Vga.Center(true); Vga.Pic(0,0,scrnH[0]); Vga.Center(false); break;
	case GsEndScr: Vga.Center(true); Vga.Clr(0,Vga.SCRW,0,Vga.SCRH,0); Vga.Pic(0,0,scrnH[2]); Vga.Center(false); break;
	case GsInter:
		Vga.Center(true);
		Vga.Clr(0,Vga.SCRW,0,Vga.SCRH,0);
		Vga.Pic(0,0,scrnH[1]);
		Misc.Gotoxy(60,20); Misc.PrintBf("LEVEL COMPLETE");
		int h,m,s; Misc.CalcTime(Time,out h,out m,out s);
		Misc.Gotoxy(115,40); Misc.PrintBf("TIME {0}:{1:00}:{2:00}",h,m,s);
		int y=60;
		// Two-player stats are shifted down by a tenth of the screen height, with player two's
		// block 70 below.
		if(TwoPl){ Misc.Gotoxy(80,y); Misc.PrintBf("PLAYER ONE"); Misc.Gotoxy(80,y+70); Misc.PrintBf("PLAYER TWO"); y+=Vga.SCRH/10; }
		PlInfo(Pl1,y);
		if(TwoPl) PlInfo(Pl2,y+70);
		Vga.Center(false);
		break;
	}
	Vga.Center(true);
	if(State!=GsGame){ Menu.Draw(); return; }
	Vga.Center(false);
	// Each view is 120 narrower than the screen to leave room for the status area, and 2 shorter
	// than its half or full height.
	if(TwoPl){ World.WO=0; World.WD=Vga.SCRW-120; World.HT=Vga.SCRH/2-2; DrawView(Pl1); World.WO=Vga.SCRH/2; World.WD=Vga.SCRW-120; World.HT=Vga.SCRH/2-2; DrawView(Pl2); }
	else { World.WO=0; World.WD=Vga.SCRW-120; World.HT=Vga.SCRH-2; DrawView(Pl1); }
	Vga.Center(true);
	// A menu drawn over play marks both status areas for redraw and skips the tint.
	if(Menu.Draw()){ Pl1.DrawSt=255; Pl2.DrawSt=255; return; }
	Vga.Center(false);
	int dat;
	// Invulnerability gives tint level 6 or 0 as it flashes; otherwise pain picks a level in steps
	// of 20 from 15. Example: Pain 40 gives 2, and below 15 no tint is drawn.
	if(Pl1.Invl!=0) dat=GetPuSt(Pl1.Invl)*6;
	else if(Pl1.Pain<15) dat=0; else if(Pl1.Pain<35) dat=1; else if(Pl1.Pain<55) dat=2;
	else if(Pl1.Pain<75) dat=3; else if(Pl1.Pain<95) dat=4; else dat=5;
	if(dat!=0) Vga.RemapRect(0,1,Vga.SCRW-120,TwoPl?Vga.SCRH/2-2:Vga.SCRH-2,Palette.ClrMap,dat);
	Pl1.DrawSt=255;
	if(TwoPl){
		if(Pl2.Invl!=0) dat=GetPuSt(Pl2.Invl)*6;
		else if(Pl2.Pain<15) dat=0; else if(Pl2.Pain<35) dat=1; else if(Pl2.Pain<55) dat=2;
		else if(Pl2.Pain<75) dat=3; else if(Pl2.Pain<95) dat=4; else dat=5;
		// Player two's tint starts one row below half height, covering only that view.
		if(dat!=0) Vga.RemapRect(0,Vga.SCRH/2+1,Vga.SCRW-120,Vga.SCRH/2-2,Palette.ClrMap,dat);
		Pl2.DrawSt=255;
	}
}
} }
