/*
 * Runs each player's tick and draws them. Act reads the keys, moves the body through Bmap, fires
 * and counts down the timers. Hit only adds damage to PlayerData.Hit, and Damage later turns that
 * sum into armour and life loss, and possibly death. A dead player animates through the die or
 * slop frames; after 40 ticks, any action key sends it through Respawn, which picks a deathmatch
 * spot, the recorded start, or a restart that costs a life. Alloc must run before Draw, Reset
 * before a game and Init before each level; Save and Load keep one field order.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// The two players (Game.Pl1, Game.Pl2): their keys, walking, jumping, swimming and flying, the weapons,
// damage and death, and the status panel beside each view.
public static class Player {
/// <summary>
/// Immortal makes Damage throw away each tick's sum of hits. Fly replaces gravity and jumping with
/// direct up and down control, and moves the body with Bmap.MvFly.
/// </summary>
public static bool Immortal=false, Fly=false;
/// <summary>
/// Jump is the upward speed set when a jump starts. Run is the top walking speed: it is halved in
/// liquid, and Run/4 (at least 1) is added per tick while walking. With Run=8 that gives 2 per tick
/// up to 8, or up to 4 when wet.
/// </summary>
public static int Jump=10, Run=8;

/// <summary>
/// PlAir is the number of ticks of air under liquid; the panel shows Air*100/PlAir, so 180 left
/// prints 50%.
/// </summary>
const int PlR=7, PlH=24, PlAir=360;
/// <summary>
/// Values of PlayerData.St. S counts ticks in that state: Die becomes Dead at 24, and Slop becomes
/// Mess at 16.
/// </summary>
const int PlLive=0, PlDie=1, PlDead=2, PlSlop=3, PlMess=4;
// PlayerData.F: 1 on the ground, 2 cried this pain (Game), 4 jump held, 16 weapon key held
const int FGround=1, FJump=4, FWpn=16;

// the sprite PLAY, letters as the Man actor has them: A-D walk, E-F fire, G pain, H-M die, N dead, O-V slop, W mess
static readonly VgaImage[] spr=new VgaImage[23*2];
/// <summary>
/// Sound handles filled by Alloc; Fire, Damage and Cry play them at volume 128.
/// </summary>
static Res.Locked sPain, sDie, sSlop, sPunch, sPistol, sShotgn, sDshtgn, sSaw, sSawHit, sRocket, sPlasma, sBfg, sFlame;

// weapons 0..9: fist, pistol, chainsaw, shotgun, super shotgun, chaingun, rocket launcher, plasma gun, BFG, flamethrower
public const int WpnCount=10;
/// <summary>
/// Indexed by weapon number. reload is the ticks before the next shot, and need is the least ammo
/// Ready demands. A need of 0 makes fist and saw usable whenever they are owned.
/// </summary>
static readonly string[] wpnName={"FIST","PISTOL","SAW","SHOTGUN","SUPER SG","CHAINGUN","ROCKETS","PLASMA","BFG","FLAMER"};
static readonly int[] reload={7,8,2,18,30,4,12,3,40,2};
static readonly int[] need={0,1,0,1,2,1,1,1,40,1};

// where each player started the level (for a respawn in a game for two)
static readonly int[] stX=new int[2], stY=new int[2], stD=new int[2];
/// <summary>
/// False until Act records where the player first stands on the level; Init clears both.
/// </summary>
static readonly bool[] stSet=new bool[2];

/// <summary>
/// 0 for Pl1 and 1 for Pl2, used to index the start arrays.
/// </summary>
static int N(PlayerData p){ return p==Game.Pl2?1:0; }

/// <summary>
/// Fills slot f*2+s for 23 letters and two sides, asking Wad for side s+1. A missing frame leaves
/// null, and Draw indexes slots the same way.
/// </summary>
public static void Alloc(){
	for(int f=0;f<23;f++)
		for(int s=0;s<2;s++){
			int id=Wad.TryGetSprId("PLAY",f,s+1);
			spr[f*2+s]=id<0?null:Res.Img(id);
		}
	sPain=Misc.GetSnd("PLPAIN"); sDie=Misc.GetSnd("PDIEHI"); sSlop=Misc.GetSnd("SLOP");
	sPunch=Misc.GetSnd("PUNCH"); sPistol=Misc.GetSnd("PISTOL"); sShotgn=Misc.GetSnd("SHOTGN"); sDshtgn=Misc.GetSnd("DSHTGN");
	sSaw=Misc.GetSnd("SAWIDL"); sSawHit=Misc.GetSnd("SAWHIT"); sRocket=Misc.GetSnd("RLAUNC"); sPlasma=Misc.GetSnd("PLASMA");
	sBfg=Misc.GetSnd("BFG"); sFlame=Misc.GetSnd("FLAME");
}

// alive again with what a new life brings
static void Revive(PlayerData p){
	// Wpns=3 sets bits 0 and 1, so a new life owns fist and pistol and holds the pistol with 50
	// bullets.
	p.Life=100; p.Armor=0; p.Ammo=50; p.Shel=p.Rock=p.Cell=p.Fuel=0;
	p.Wpns=3; p.Wpn=1; p.St=PlLive; p.S=0;
	// HitO=-3 is the owner used for drowning and floors; Hit draws no blood for it.
	p.Air=PlAir; p.Suit=p.Invl=0; p.Pain=0; p.Hit=0; p.HitO=-3;
}
static void Clear(PlayerData p){
	// Velocities are zeroed so a respawned or new-level body does not keep the old motion.
	p.O.R=PlR; p.O.H=PlH; p.O.XV=p.O.YV=p.O.VX=p.O.VY=0;
	p.Keys=0; p.Kills=0; p.Secrets=0; p.LookY=0;
	p.Fire=0; p.CWpn=0; p.F=0; p.Air=PlAir;
}

// a new game
public static void Reset(){
	PlayerData[] pl={Game.Pl1,Game.Pl2};
	// Frags and lives reset only here, not per level.
	foreach(PlayerData p in pl){ Revive(p); Clear(p); p.Frag=0; p.Lives=3; p.D=1; }
	Fly=false; Run=8;
}

// a new level
public static void Init(){
	PlayerData[] pl={Game.Pl1,Game.Pl2};
	// Only players who died are revived, so life, ammo and weapons carry over between levels. X=-1
	// marks the position as unset, which Act uses to pick a start.
	foreach(PlayerData p in pl){ if(p.St!=PlLive) Revive(p); Clear(p); p.O.X=-1; }
	stSet[0]=stSet[1]=false;
}

/// <summary>
/// Damage is summed within the tick and applied by Damage. The blood count grows with damage: 20
/// gives 20/4+1 = 6.
/// </summary>
public static void Hit(PlayerData p,int damage,int owner){
	if(damage<=0) return;
	p.Hit+=damage; p.HitO=owner;
	if(owner!=-3) Dots.Blood(p.O.X,p.O.Y-p.O.H/2,p.O.VX,0,damage/4+1);
}

/// <summary>
/// Bullets feed pistol and chaingun, shells both shotguns, cells plasma and BFG. Fist and saw
/// return 0, which matches their need of 0.
/// </summary>
static int AmmoOf(PlayerData p,int w){
	switch(w){
	case 1: case 5: return p.Ammo;
	case 3: case 4: return p.Shel;
	case 6: return p.Rock;
	case 7: case 8: return p.Cell;
	case 9: return p.Fuel;
	}
	return 0;
}
static bool Ready(PlayerData p,int w){ return (p.Wpns&1<<w)!=0 && AmmoOf(p,w)>=need[w]; }

// the best weapon with ammo, short of rockets and the BFG
static void Best(PlayerData p){
	// Searches from the highest weapon down and stops at the first ready one, skipping rockets and
	// BFG. An owned fist is always ready, so it is the fallback. CWpn=3 holds off firing for 3
	// ticks.
	for(int w=WpnCount-1;w>=0;w--) if(w!=6 && w!=8 && Ready(p,w)){ p.Wpn=w; break; }
	p.CWpn=3;
}

static void Fire(PlayerData p){
	int w=p.Wpn;
	// An empty weapon switches instead of firing and sets no reload, so the next tick can fire the
	// new one.
	if(!Ready(p,w)){ Best(p); return; }
	// dx is +1 facing right (D==1) and -1 facing left; shots leave 15 units above the feet.
	int dx=p.D==1?1:-1, x=p.O.X, y=p.O.Y-15;
	switch(w){
	case 0:
		// Melee hits a small box just ahead of the body; the punch sound plays only when something
		// was struck.
		if(Weapons.Hit(x+dx*(PlR+4),y+4,5,9,2+Glob.Rand(9),p.Id,dx*2)) Misc.Sound(sPunch,128);
		break;
	case 2:
		Misc.Sound(Weapons.Hit(x+dx*(PlR+6),y+4,7,9,2+Glob.Rand(5),p.Id,dx)?sSawHit:sSaw,128);
		break;
	// Chaingun shares the pistol's shot and ammo; its short reload of 4 is what makes it faster.
	case 1: case 5:
		p.Ammo--; Misc.Sound(sPistol,128);
		Weapons.Gun(x,y,dx*100,Glob.Rand(9)-4,5+Glob.Rand(11),p.Id);
		break;
	case 3:
		p.Shel--; Misc.Sound(sShotgn,128);
		// One shell fires 7 pellets; the super shotgun spends 2 shells on 20 pellets with a wider
		// vertical spread.
		for(int i=0;i<7;i++) Weapons.Gun(x,y,dx*100,Glob.Rand(25)-12,5+Glob.Rand(6),p.Id);
		break;
	case 4:
		p.Shel-=2; Misc.Sound(sDshtgn,128);
		for(int i=0;i<20;i++) Weapons.Gun(x,y,dx*100,Glob.Rand(41)-20,5+Glob.Rand(6),p.Id);
		break;
	case 6: p.Rock--; Misc.Sound(sRocket,128); Weapons.Shot(Weapons.KRocket,x,y,x+dx*100,y,p.Id); break;
	case 7: p.Cell--; Misc.Sound(sPlasma,128); Weapons.Shot(Weapons.KPlasma,x,y,x+dx*100,y,p.Id); break;
	// The BFG spends exactly its need of 40 cells.
	case 8: p.Cell-=40; Misc.Sound(sBfg,128); Weapons.BfgShot(x,y,x+dx*100,y,p.Id); break;
	// The flame sound plays only every fourth tick of Game.Time while fire is held.
	case 9: p.Fuel--; if((Game.Time&3)==0) Misc.Sound(sFlame,128); Weapons.Shot(Weapons.KFlame,x,y,x+dx*100,y+Glob.Rand(9)-4,p.Id); break;
	}
	// Act counts this down once per tick and fires only at 0; a shotgun blast thus allows the next
	// after 18 ticks.
	p.Fire=(byte)reload[w];
}

// the next (step 1) or previous (-1) weapon the player has
static void Change(PlayerData p,int step){
	// Steps through at most all ten numbers, wrapping with +WpnCount so -1 from 0 gives 9. Unowned
	// ones are skipped; if nothing else is owned, the loop lands back on the current weapon.
	int w=p.Wpn;
	for(int i=0;i<WpnCount;i++){
		w=(w+step+WpnCount)%WpnCount;
		if((p.Wpns&1<<w)!=0){ p.Wpn=w; p.CWpn=3; return; }
	}
}

public static void Act(PlayerData p){
	int n=N(p);
	// Runs once per level, on the first tick after Init, and records the spot Respawn uses in a
	// two-player game.
	if(!stSet[n]){
		// a map without this player's start: a deathmatch spot, or where the other one starts
		PlayerData o=n==0?Game.Pl2:Game.Pl1;
		if(p.O.X<0 && Game.Dm && Game.DmPNum>=2) Game.RespawnPlayer(p);
		else if(p.O.X<0){ p.O.X=o.O.X; p.O.Y=o.O.Y; p.D=o.D; }
		stSet[n]=true; stX[n]=p.O.X; stY[n]=p.O.Y; stD[n]=p.D;
	}
	// All four timers count down every tick, dead or alive.
	if(p.Fire>0) p.Fire--;
	if(p.CWpn>0) p.CWpn--;
	if(p.Invl>0) p.Invl--;
	if(p.Suit>0) p.Suit--;
	// The keys are read before the state test so that a dead player can respawn with any of the
	// three.
	bool fire=Kbd.Down(p.Kf), use=Kbd.Down(p.Kp), jump=Kbd.Down(p.Kj);
	if(p.St!=PlLive){
		p.S++;
		if(p.St==PlDie && p.S>=24) p.St=PlDead;
		if(p.St==PlSlop && p.S>=16) p.St=PlMess;
		// A dead body loses 1 of horizontal speed per tick until it stops.
		p.O.XV-=Math.Sign(p.O.XV);
		Bmap.Move(p.O,0);
		if(p.S>40 && (fire||use||jump)) Respawn(p);
		return;
	}
	bool l=Kbd.Down(p.Kl), r=Kbd.Down(p.Kr), u=Kbd.Down(p.Ku), d=Kbd.Down(p.Kd);
	bool wet=Bmap.InLiquid(p.O.X,p.O.Y-p.O.H/2);
	int top=wet?Run/2:Run, a=Math.Max(1,Run/4);
	// Holding one direction accelerates up to top; holding both or neither brakes by up to a per
	// tick without passing zero, so an XV of 1 stops rather than flipping to -1.
	if(l && !r){ p.D=0; if((p.O.XV-=a)<-top) p.O.XV=-top; }
	else if(r && !l){ p.D=1; if((p.O.XV+=a)>top) p.O.XV=top; }
	else p.O.XV-=Math.Sign(p.O.XV)*Math.Min(a,Math.Abs(p.O.XV));
	// Flying sets vertical speed outright; swimming sets 3 up or down and otherwise leaves it to
	// Bmap. A ground jump needs FGround from the last move and FJump clear, so holding the key
	// does not bounce.
	if(Fly) p.O.YV=u||jump?-Run/2:d?Run/2:0;
	else if(wet){ if(u||jump) p.O.YV=-3; else if(d) p.O.YV=3; }
	else if(jump && (p.F&FJump)==0 && (p.F&FGround)!=0){ p.O.YV=-Jump; p.F|=FJump; }
	// Releasing jump re-arms it for the next press.
	if(!jump) p.F&=unchecked((byte)~FJump);
	// Up and down shift the view 5 per tick only on foot; otherwise LookY eases back to 0 by up to
	// 5 per tick, and the next line clamps it to a quarter screen height.
	if(u && !wet && !Fly) p.LookY-=5; else if(d && !wet && !Fly) p.LookY+=5; else p.LookY-=Math.Sign(p.LookY)*Math.Min(5,Math.Abs(p.LookY));
	p.LookY=Math.Max(-Vga.SCRH/4,Math.Min(Vga.SCRH/4,p.LookY));
	// The up key doubles as use, so switches and doors also work by walking into them while
	// holding up.
	if(use||u) Switches.Press(p.O,1,p.Keys,p);
	bool wl=Kbd.Down(p.Kwl), wr=Kbd.Down(p.Kwr);
	// FWpn makes changing edge-triggered: one step per press. If both keys are held, next wins.
	if(!wl && !wr) p.F&=unchecked((byte)~FWpn);
	else if((p.F&FWpn)==0){ p.F|=FWpn; Change(p,wr?1:-1); }
	if(fire && p.Fire==0 && p.CWpn==0) Fire(p);
	// The returned flags describe what the body touched after moving; FGround is taken from them
	// for the next tick's jump test.
	int z=Bmap.Move(p.O,Fly?Bmap.MvFly:0);
	if((z&Bmap.ZLand)!=0) p.F|=FGround; else p.F&=unchecked((byte)~FGround);
	if((z&Bmap.ZUnder)!=0){
		// After PlAir ticks under liquid, air stays at 0 and every tenth tick costs 10 life;
		// surfacing refills it at once.
		if(--p.Air<0){ p.Air=0; if(Game.Time%10==0) Hit(p,10,-3); }
		if(Glob.Rand(10)==0) Fx.Bubble(p.O.X,p.O.Y-p.O.H+2);
	} else if(p.Air<PlAir) p.Air=PlAir;
	// Without the suit, floors hurt every tenth tick: 5 for ZAcid1, and 10 for ZAcid2 or lava.
	if(p.Suit==0 && Game.Time%10==0){
		if((z&Bmap.ZAcid1)!=0) Hit(p,5,-3);
		if((z&(Bmap.ZAcid2|Bmap.ZLava))!=0) Hit(p,10,-3);
	}
	// S serves as the walk animation counter while moving on the ground; Letter turns it into
	// frames A to D.
	if(p.O.XV!=0 && (p.F&FGround)!=0) p.S++;
}

static void Respawn(PlayerData p){
	// Deathmatch and co-op revive in place of the level; only a one-player game spends a life.
	if(Game.Dm && Game.DmPNum>=2){ Revive(p); Clear(p); Game.RespawnPlayer(p); return; }
	if(Game.TwoPl){
		int n=N(p);
		Revive(p); Clear(p);
		p.O.X=stX[n]; p.O.Y=stY[n]; p.D=stD[n];
		Fx.Tfog(p.O.X,p.O.Y);
		return;
	}
	// Lives is saved and set again around Game.Start, so the restart keeps the decremented count.
	// The last life returns to the title with the menu music.
	if(--p.Lives>0){ int l=p.Lives; Game.Start(); p.Lives=l; return; }
	Game.State=Game.GsTitle;
	Music.Free(); Music.Load("MENU"); Music.Start(0);
}

public static void Damage(PlayerData p){
	// A dead player takes no more damage. The Immortal or invulnerable path discards the sum.
	if(p.Hit<=0 || p.St!=PlLive) return;
	if(Immortal || p.Invl>0){ p.Hit=0; return; }
	p.Pain+=p.Hit;
	// Armour absorbs up to half the hit, rounded up. A hit of 15 with 100 armour takes 8 armour
	// and 7 life; with 3 armour it takes 3 armour and 12 life.
	int a=Math.Min(p.Armor,(p.Hit+1)/2);
	p.Armor-=a; p.Life-=p.Hit-a;
	if(p.Life>0) return;
	// A killing hit of 30 or more chooses the slop frames and sound instead of the normal death.
	p.St=p.Hit>=30?PlSlop:PlDie; p.S=0;
	Misc.Sound(p.St==PlSlop?sSlop:sDie,128);
	p.F|=2;
	if(!Game.Dm) return;
	// Dying to one's own Id costs a frag; owners -1 and -2 credit Pl1 and Pl2. Other owners, such
	// as -3, change no frags.
	if(p.HitO==p.Id) p.Frag--;
	else if(p.HitO==-1) Game.Pl1.Frag++;
	else if(p.HitO==-2) Game.Pl2.Frag++;
}

public static void Cry(PlayerData p){
	// Only a living player cries, but the flag is set either way.
	if(p.St==PlLive) Misc.Sound(sPain,128);
	p.F|=2;
}

/// <summary>
/// Returns a frame index 0 to 22 (A is 0). Die runs H to M at 4 ticks a frame, and slop O to V at 2
/// ticks a frame.
/// </summary>
static int Letter(PlayerData p){
	switch(p.St){
	case PlDie: return 'H'-'A'+Math.Min(p.S/4,5);
	case PlDead: return 'N'-'A';
	case PlSlop: return 'O'-'A'+Math.Min(p.S/2,7);
	case PlMess: return 'W'-'A';
	}
	// reload minus Fire is the ticks since the shot: F for the first 2, then E for 2. Weapons
	// reloading in under 4 ticks show these frames for their whole reload.
	if(p.Fire>0 && reload[p.Wpn]-p.Fire<4) return reload[p.Wpn]-p.Fire<2?'F'-'A':'E'-'A';
	if(p.Pain>=20) return 'G'-'A';
	// Walking cycles A to D, changing every 3 counts of S.
	if(p.O.XV!=0) return p.S/3%4;
	return 0;
}

public static void Draw(PlayerData p){
	// Facing right takes the second slot of each letter; ManSpr and ManSpr2 draw the two facings,
	// tinted by p.Color.
	VgaImage i=spr[Letter(p)*2+(p.D==1?1:0)];
	int x=Misc.ScrX(p.O.X), y=Misc.ScrY(p.O.Y);
	if(p.D==1) Vga.ManSpr(x,y,i,p.Color); else Vga.ManSpr2(x,y,i,p.Color);
}

static void Key(int x,int y,string name){
	int id=Wad.TryGetSprId(name,0,0);
	if(id>=0) Vga.Spr(x,y,Res.Img(id));
}

// the status panel right of the view: life, armour, the weapon and its ammo, keys, frags or lives, air
public static void DrawSt(PlayerData p){
	// The clip is widened to the whole screen because the panel lies outside the view.
	Vga.SetRect(0,Vga.SCRW,0,Vga.SCRH);
	Misc.ClrSt();
	// The labels start 116 pixels from the right edge; numbers are drawn at r, 6 pixels from it,
	// with rows 16 pixels apart.
	int x=Vga.SCRW-116, r=Vga.SCRW-6, y=World.WO+3;
	Misc.Gotoxy(x,y+5); Misc.PrintSf("LIFE"); Misc.DrawNum(r,y,Math.Max(0,p.Life),true);
	Misc.Gotoxy(x,y+21); Misc.PrintSf("ARMOR"); Misc.DrawNum(r,y+16,p.Armor,true);
	Misc.Gotoxy(x,y+37); Misc.PrintSf(wpnName[p.Wpn]);
	// Weapons with no ammo need, fist and saw, show no count.
	if(need[p.Wpn]>0) Misc.DrawNum(r,y+32,AmmoOf(p,p.Wpn),false);
	// Key bits 1, 2 and 4 each draw a sprite in a row, 16 pixels apart.
	if((p.Keys&1)!=0) Key(x+8,y+62,"KEYR");
	if((p.Keys&2)!=0) Key(x+24,y+62,"KEYG");
	if((p.Keys&4)!=0) Key(x+40,y+62,"KEYB");
	Misc.Gotoxy(x,y+69);
	// Deathmatch shows frags and one player shows lives; a co-op game shows neither.
	if(Game.Dm){ Misc.PrintSf("FRAGS"); Misc.DrawNum(r,y+64,p.Frag,false); }
	else if(!Game.TwoPl){ Misc.PrintSf("LIVES"); Misc.DrawNum(r,y+64,p.Lives,false); }
	if(p.Air<PlAir){ Misc.Gotoxy(x,y+85); Misc.PrintSf("AIR "+p.Air*100/PlAir+"%"); }
	p.DrawSt=0;
}

/// <summary>
/// LoadOne must read these 37 values in exactly this order. Byte fields are widened here and
/// narrowed back on load.
/// </summary>
static void SaveOne(BinWriter w,PlayerData p){
	Obj o=p.O;
	int[] v={o.X,o.Y,o.XV,o.YV,o.VX,o.VY,o.R,o.H,p.LookY,p.St,p.S,p.Life,p.Armor,p.Hit,p.HitO,p.Pain,p.Air,p.Invl,p.Suit,p.D,
		p.Frag,p.Ammo,p.Shel,p.Rock,p.Cell,p.Fuel,p.Kills,p.Secrets,p.Fire,p.CWpn,p.CSnd,p.Amul,p.Wpns,p.Wpn,p.F,p.Keys,p.Lives};
	foreach(int i in v) w.Int(i);
}
static void LoadOne(BinReader r,PlayerData p){
	Obj o=p.O;
	o.X=r.Int(); o.Y=r.Int(); o.XV=r.Int(); o.YV=r.Int(); o.VX=r.Int(); o.VY=r.Int(); o.R=r.Int(); o.H=r.Int();
	p.LookY=r.Int(); p.St=r.Int(); p.S=r.Int(); p.Life=r.Int(); p.Armor=r.Int(); p.Hit=r.Int(); p.HitO=r.Int(); p.Pain=r.Int();
	p.Air=r.Int(); p.Invl=r.Int(); p.Suit=r.Int(); p.D=r.Int(); p.Frag=r.Int(); p.Ammo=r.Int(); p.Shel=r.Int(); p.Rock=r.Int();
	p.Cell=r.Int(); p.Fuel=r.Int(); p.Kills=r.Int(); p.Secrets=r.Int(); p.Fire=(byte)r.Int(); p.CWpn=(byte)r.Int();
	p.CSnd=(byte)r.Int(); p.Amul=(byte)r.Int(); p.Wpns=r.Int(); p.Wpn=r.Int(); p.F=(byte)r.Int(); p.Keys=(byte)r.Int(); p.Lives=r.Int();
}

public static void Save(BinWriter w){
	SaveOne(w,Game.Pl1); SaveOne(w,Game.Pl2);
	// The start spots follow both players; D is stored as one byte since it is 0 or 1.
	for(int n=0;n<2;n++){ w.Byte(stSet[n]?1:0); w.Int(stX[n]); w.Int(stY[n]); w.Byte(stD[n]); }
}
public static void Load(BinReader r){
	LoadOne(r,Game.Pl1); LoadOne(r,Game.Pl2);
	for(int n=0;n<2;n++){ stSet[n]=r.Byte()!=0; stX[n]=r.Int(); stY[n]=r.Int(); stD[n]=r.Byte(); }
}
} }
