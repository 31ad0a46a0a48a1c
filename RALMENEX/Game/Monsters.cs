/*
 * Runs up to 200 monsters in reusable slots, where T holds kind+1 and 0 marks a free slot. Each
 * tick ActOne advances the animation counter S and drives a state machine over the Actors labels.
 * Spawn and wait look for a player, see chases and thinks every Rv ticks, melee and missile strike
 * on one tick, pain returns to see, and death leads to a corpse or frees the slot. ActOne then
 * sets the velocities and moves the body through Bmap. Hit and Die change a monster's state from
 * outside, and Tgt is -1 or -2 for the player being chased.
 */
using System;
using RALMENEX.Engine;
using RALMENEX.Net;

namespace RALMENEX.Game {
// The monsters. Size, health, pain chance, revisit, jump, slop, minimum pain, sprite, frames, animation letters,
// sounds and render style of each kind come from the Actors tables, so actors.txt or a mod's ACTORDEF changes them
// in play. A monster's state is its animation label; one letter of the label's string is one tick.
public static class Monsters {
public const int MaxMn=200;
public static bool NoMon=Config.NoMonsters;
/// <summary>
/// T is the kind+1 or 0, D is the facing with 1 meaning right, St is the label, S counts ticks in
/// that label, Tm is a countdown, and Z holds the flags of the last Bmap.Move.
/// </summary>
sealed class Mon { public readonly Obj O=new Obj(); public int T,D,St,S,Life,Tgt,Tm,Z; }
static readonly Mon[] mn=new Mon[MaxMn];
static readonly VgaImage[][] spr=new VgaImage[Actors.TypeCount][];
static readonly Res.Locked[][] snd=new Res.Locked[Actors.TypeCount][];

// what the tables do not say, by kind: the names that call for it (Actors.Names order)
const int Soul=9, PainEl=10, Fish=16, Barrel=17;
static bool Flies(int k){ return k==8||k==Soul||k==PainEl; }
//                                  Dem Imp Zom Sgt Cyb Chg Bar Kni Cac Sou Pai Spi Ara Man Rev Vil Fis Brl Rob Man
static readonly int[] speed= {      4,  3,  3,  3,  4,  3,  3,  3,  2,  3,  2,  4,  3,  2,  4,  5,  2,  0,  3,  3};
/// <summary>
/// This is the base melee damage, 0 for none. Attack scales it by 2..4 thirds, so 12 deals 8, 12 or
/// 16.
/// </summary>
static readonly int[] melee= {      12, 6,  0,  0,  0,  0,  15, 10, 10, 3,  0,  0,  0,  0,  10, 0,  5,  0,  10, 0};
// ranged attack: a Weapons missile kind; negative: that many bullets
static readonly int[] shoot= {      0,  Weapons.KBall1,-1,-3,Weapons.KRocket,-1,Weapons.KBall7,Weapons.KBall7,Weapons.KBall2,0,
	0,-3,Weapons.KPlasma,Weapons.KManf,Weapons.KRevf,Weapons.KFlame,0,0,Weapons.KRocket,-1};

public static int Count {
	// The count is computed on each read, and dying monsters and corpses are not counted.
	get { int n=0; for(int i=0;i<MaxMn;i++) if(Alive(mn[i])) n++; return n; }
}
static bool Alive(Mon m){ return m.T!=0 && m.St!=Actors.LblDeath && m.St!=Actors.LblSlop && m.St!=Actors.LblDead && m.St!=Actors.LblMess; }

public static void Alloc(){
	Actors.Load();
	for(int i=0;i<MaxMn;i++) mn[i]=new Mon();
	for(int k=0;k<Actors.TypeCount;k++){
		// Each letter has two sprites, rotations 1 and 2, so the frame index is letter*2 plus the
		// facing.
		spr[k]=new VgaImage[Actors.Frames[k]];
		if(!Actors.Hidden[k])
			for(int f=0;f*2<spr[k].Length;f++)
				for(int s=0;s<2 && f*2+s<spr[k].Length;s++){
					int id=Wad.TryGetSprId(Actors.Sprite[k],f,s+1);
					spr[k][f*2+s]=id<0?null:Res.Img(id);
				}
		snd[k]=new Res.Locked[Actors.SoundCount];
		for(int j=0;j<Actors.SoundCount;j++)
			if(!string.IsNullOrEmpty(Actors.Sound[k][j])) snd[k][j]=Misc.GetSnd(Actors.Sound[k][j]);
	}
}
public static void Init(){ for(int i=0;i<MaxMn;i++) mn[i].T=0; }

public static int Spawn(int kind,int x,int y,int d){
	if(kind<0 || kind>=Actors.TypeCount) return -1;
	for(int i=0;i<MaxMn;i++){
		Mon m=mn[i];
		if(m.T!=0) continue;
		// Sizes is indexed by kind+1, the same value stored in T.
		Actors.Size z=Actors.Sizes[kind+1];
		// Tm of 0 makes the first spawn tick look for players at once.
		m.T=kind+1; m.D=d; m.St=Actors.LblSpawn; m.S=0; m.Life=z.L; m.Tgt=-1; m.Tm=0; m.Z=0;
		m.O.X=x; m.O.Y=y; m.O.R=z.R; m.O.H=z.H; m.O.XV=m.O.YV=m.O.VX=m.O.VY=0;
		return i;
	}
	return -1;
}

public static int KillAll(){
	int n=0;
	// Owner -3 credits no player with the kill.
	for(int i=0;i<MaxMn;i++) if(Alive(mn[i])){ Die(i,0,-3); n++; }
	return n;
}

public static Obj Body(int i){ return mn[i].T!=0?mn[i].O:null; }

public static int At(int x,int y,int r,int h,int from){
	for(int i=Math.Max(0,from);i<MaxMn;i++){
		Mon m=mn[i];
		if(!Alive(m)) continue;
		// The probe box spans y-h+1..y and the monster spans Y-H+1..Y. The from index lets a
		// caller continue the search past an earlier hit.
		if(Math.Abs(m.O.X-x)<=m.O.R+r && y-h+1<=m.O.Y && y>=m.O.Y-m.O.H+1) return i;
	}
	return -1;
}

static void Snd(int k,int j){ Misc.Sound(snd[k][j],128); }
static string Anim(int k,int st){ string a=Actors.Anim[k][st]; return a.Length>0?a:Actors.Anim[k][Actors.LblSpawn]; }
static void Go(Mon m,int st){ m.St=st; m.S=0; }

public static bool Hit(int i,int damage,int owner){
	Mon m=mn[i];
	if(!Alive(m)) return false;
	int k=m.T-1;
	m.Life-=damage;
	// The sparks or blood scale with the damage, so 20 damage throws 6 dots.
	if(k==Barrel) Dots.Spark(m.O.X,m.O.Y-m.O.H/2,0,0,damage/4+1);
	else Dots.Blood(m.O.X,m.O.Y-m.O.H/2,m.O.VX,0,damage/4+1);
	// Only player owners retarget. A monster hurt by anything else keeps its target, and barrels
	// never wake.
	if((owner==-1 || owner==-2) && k!=Barrel){
		m.Tgt=owner;
		if(m.St==Actors.LblSpawn || m.St==Actors.LblWait) Go(m,Actors.LblSee);
	}
	if(m.Life<=0){ Die(i,damage,owner); return true; }
	Actors.Size z=Actors.Sizes[m.T];
	// Pain needs damage of at least MinP and a roll under Mp percent, and only kinds with a pain
	// animation can enter it.
	if(damage>=z.MinP && Glob.Rand(100)<z.Mp && Actors.Anim[k][Actors.LblPain].Length>0){ Go(m,Actors.LblPain); Snd(k,Actors.SndPain); }
	return true;
}

static void Die(int i,int damage,int owner){
	Mon m=mn[i];
	int k=m.T-1;
	Actors.Size z=Actors.Sizes[m.T];
	// Damage at or above Sp picks the gib animation when the kind has one. KillAll passes damage
	// 0, so it always uses the plain death.
	Go(m,z.Sp>0 && damage>=z.Sp && Actors.Anim[k][Actors.LblSlop].Length>0?Actors.LblSlop:Actors.LblDeath);
	m.O.XV=0;
	Snd(k,Actors.SndDeath);
	// A barrel explodes under its killer's owner and credits no kill itself.
	if(k==Barrel){ Weapons.Explode(m.O.X,m.O.Y-m.O.H/2,48,40,owner); return; }
	if(owner==-1) Game.Pl1.Kills++;
	else if(owner==-2) Game.Pl2.Kills++;
}

static PlayerData Target(Mon m){
	// The chased player is used while alive. Otherwise the other player is used if alive in a
	// two-player game, or else null is returned.
	PlayerData p=m.Tgt==-2 && Game.TwoPl?Game.Pl2:Game.Pl1;
	if(p.Life>0) return p;
	p=p==Game.Pl1?Game.Pl2:Game.Pl1;
	return Game.TwoPl && p.Life>0?p:null;
}

// a clear line from the monster's eyes to the player's middle, not too far
static bool Sees(Mon m,PlayerData p){
	int x=m.O.X, y=m.O.Y-m.O.H*3/4, tx=p.O.X, ty=p.O.Y-p.O.H/2;
	// Sight reaches 160 pixels across and 100 up or down.
	if(Math.Abs(tx-x)>160 || Math.Abs(ty-y)>100) return false;
	int n=Math.Max(Math.Abs(tx-x),Math.Abs(ty-y))/4;
	// Samples every 4 pixels along the longer axis, excluding both ends, so a gap of 40 tests 9
	// points.
	for(int i=1;i<n;i++) if(Bmap.Solid(x+(tx-x)*i/n,y+(ty-y)*i/n,0,1)) return false;
	return true;
}
static int Look(Mon m){
	if(Game.Pl1.Life>0 && Sees(m,Game.Pl1)) return -1;
	if(Game.TwoPl && Game.Pl2.Life>0 && Sees(m,Game.Pl2)) return -2;
	return 0;
}

// the tick of an attack: the first tick of the animation's last letter
static int Trigger(string a){
	// Walks back over repeats of the last letter. For "ABCC" it stops at tick 2, where C begins,
	// and it never returns less than 1.
	int t=a.Length-1;
	while(t>1 && a[t-1]==a[a.Length-1]) t--;
	return Math.Max(1,t);
}

static void Attack(int i,Mon m,int k,PlayerData p){
	int tx=p.O.X, ty=p.O.Y-p.O.H/2;
	if(m.St==Actors.LblMelee){
		// Melee reaches 8 pixels past both radii and needs the vertical spans to overlap at strike
		// time; otherwise the swing misses.
		if(Math.Abs(tx-m.O.X)<=m.O.R+p.O.R+8 && m.O.Y-m.O.H<p.O.Y && p.O.Y-p.O.H<m.O.Y){
			Player.Hit(p,melee[k]*(2+Glob.Rand(3))/3,i);
			Snd(k,Actors.SndAttack);
		}
		return;
	}
	// Missiles leave from the front edge at two-thirds of the height.
	int sx=m.O.X+(m.D==1?m.O.R:-m.O.R), sy=m.O.Y-m.O.H*2/3;
	// A negative shoot value fires that many bullets, each with up to 8 pixels of vertical spread.
	Snd(k,Actors.SndAttack);
	if(k==PainEl){
		int n=0;
		for(int j=0;j<MaxMn;j++) if(mn[j].T==Soul+1 && Alive(mn[j])) n++;
		// A pain elemental throws a lost soul only while fewer than 10 are alive, and a soul
		// spawned inside a wall is removed at once.
		int s=n<10?Spawn(Soul,sx,m.O.Y-m.O.H/4,m.D):-1;
		if(s>=0 && Bmap.Solid(mn[s].O.X,mn[s].O.Y,mn[s].O.R,mn[s].O.H)) mn[s].T=0;
		else if(s>=0){ mn[s].Tgt=m.Tgt; Go(mn[s],Actors.LblSee); }
	}
	else if(shoot[k]<0) for(int n=-shoot[k];n>0;n--) Weapons.Gun(sx,sy,tx-sx,ty-sy+Glob.Rand(17)-8,2+Glob.Rand(6),i);
	else if(shoot[k]==Weapons.KRevf) Weapons.Homing(shoot[k],sx,sy,tx,ty,i,p.Id);
	else if(shoot[k]>0) Weapons.Shot(shoot[k],sx,sy,tx,ty,i);
}

static void Think(Mon m,int k){
	PlayerData p=Target(m);
	if(p==null){ Go(m,Actors.LblWait); return; }
	// The facing follows the target at every think.
	m.D=p.O.X<m.O.X?0:1;
	int dx=Math.Abs(p.O.X-m.O.X);
	// Melee range is both radii plus 4, or plus 64 for the lost soul, which then charges at speed
	// 10 toward the player's middle.
	if(melee[k]>0 && dx<=m.O.R+p.O.R+(k==Soul?64:4) && m.O.Y-m.O.H<p.O.Y && p.O.Y-p.O.H<m.O.Y){
		Go(m,Actors.LblMelee);
		if(k==Soul){ m.O.XV=m.D==1?10:-10; m.O.YV=Math.Sign(p.O.Y-p.O.H/2-m.O.Y+m.O.H/2)*3; }
		return;
	}
	// A ranged kind attacks on about one think in eight, and only with the target in sight.
	if((shoot[k]!=0 || k==PainEl) && Glob.Rand(8)==0 && Sees(m,p)){ Go(m,Actors.LblMissile); return; }
	if(Glob.Rand(32)==0) Snd(k,Actors.SndIdle);
}

static void ActOne(int i){
	Mon m=mn[i];
	int k=m.T-1;
	Actors.Size z=Actors.Sizes[m.T];
	string a=Anim(k,m.St);
	m.S++;
	bool wet=Bmap.InLiquid(m.O.X,m.O.Y-m.O.H/2);
	// A fish counts as flying only while it is in liquid.
	bool fly=Flies(k) || k==Fish && wet;
	if(!Alive(m)){
		// When the death animation ends, the corpse switches to its mess or dead label, and a kind
		// with neither animation is freed.
		if(m.S>=a.Length && (m.St==Actors.LblDeath || m.St==Actors.LblSlop)){
			int st=m.St==Actors.LblSlop && Actors.Anim[k][Actors.LblMess].Length>0?Actors.LblMess:Actors.LblDead;
			if(Actors.Anim[k][st].Length==0){ m.T=0; return; }
			Go(m,st);
		}
		// Corpses keep falling but never slide.
		m.O.XV=0;
		Bmap.Move(m.O,0);
		return;
	}
	switch(m.St){
	case Actors.LblSpawn: case Actors.LblWait:
		if(k==Barrel) break;
		// Players are looked for once every Rv ticks.
		if(--m.Tm<=0){
			m.Tm=z.Rv;
			int t=Look(m);
			if(t!=0){ m.Tgt=t; Go(m,Actors.LblSee); Snd(k,Actors.SndSee); }
		}
		break;
	case Actors.LblSee:
		if(--m.Tm<=0){ m.Tm=z.Rv; Think(m,k); }
		break;
	case Actors.LblPain:
		if(m.S>=a.Length) Go(m,Actors.LblSee);
		break;
	case Actors.LblMelee: case Actors.LblMissile:
		PlayerData p=Target(m);
		// The attack happens on the trigger tick only if a target is still alive then.
		if(p!=null && m.S==Trigger(a)) Attack(i,m,k,p);
		// Tm is reset so the next think waits a full Rv after an attack.
		if(m.S>=a.Length){ Go(m,Actors.LblSee); m.Tm=z.Rv; }
		break;
	}
	if(m.T==0) return;
	if(m.St==Actors.LblSee){
		PlayerData p=Target(m);
		// A chaser stops when it touches the target horizontally, and a fish out of water does not
		// walk.
		m.O.XV=k==Fish && !wet || p!=null && Math.Abs(p.O.X-m.O.X)<=m.O.R+p.O.R?0:m.D==1?speed[k]:-speed[k];
		if(fly && p!=null){
			int dy=p.O.Y-p.O.H/2-(m.O.Y-m.O.H/2);
			// A flyer closes the vertical distance by at most Jv per tick, so 30 pixels off with
			// Jv 4 gives YV 4.
			m.O.YV=Math.Sign(dy)*Math.Min(z.Jv,Math.Abs(dy));
		}
		if(k==Fish && wet){
			// A swimming fish stays inside the liquid: it stops sideways when two steps ahead is
			// dry, and it rises only while its head stays wet.
			if(!Bmap.InLiquid(m.O.X+m.O.XV*2,m.O.Y-m.O.H/2)){ m.O.XV=0; }
			if(m.O.YV<0 && !Bmap.InLiquid(m.O.X,m.O.Y-m.O.H+m.O.YV)) m.O.YV=0;
		}
		// A walker that hit a wall while on the ground jumps with Jv, using the Z flags from the
		// previous move.
		if(!fly && (m.Z&Bmap.ZWall)!=0 && (m.Z&Bmap.ZLand)!=0) m.O.YV=-z.Jv;
	} else if(!(k==Soul && m.St==Actors.LblMelee)){
		// Outside the chase state walkers stop, except a charging lost soul, which keeps its melee
		// momentum.
		m.O.XV=0;
		if(fly) m.O.YV=0;
	}
	// A stranded fish flops about in random small hops.
	if(k==Fish && !wet && (m.Z&Bmap.ZLand)!=0 && Glob.Rand(4)==0){ m.O.YV=-z.Jv; m.O.XV=Glob.Rand(5)-2; }
	m.Z=Bmap.Move(m.O,fly?Bmap.MvFly:0);
	// Switches.Press is called with 8 on every tick, and with 2 only after a wall bump.
	Switches.Press(m.O,8,0,null);
	if((m.Z&Bmap.ZWall)!=0) Switches.Press(m.O,2,0,null);
}

public static void Act(){
	for(int i=0;i<MaxMn;i++) if(mn[i].T!=0) ActOne(i);
}

public static void Mark(){
	// Only living monsters are marked into Bmap.
	for(int i=0;i<MaxMn;i++) if(Alive(mn[i])) Bmap.Mark(mn[i].O,8);
}

public static void Draw(){
	for(int i=0;i<MaxMn;i++){
		Mon m=mn[i];
		if(m.T==0) continue;
		int k=m.T-1;
		if(Actors.Hidden[k] || Actors.Style[k]==Actors.StyleInvisible) continue;
		string a=Anim(k,m.St);
		// One-shot animations hold their last letter instead of looping.
		bool once=m.St==Actors.LblPain || m.St==Actors.LblMelee || m.St==Actors.LblMissile || m.St==Actors.LblDeath || m.St==Actors.LblSlop;
		// Letter A is frame pair 0, so letter C facing right gives frame 5.
		int f=(a.Length==0?0:a[once?Math.Min(m.S,a.Length-1):m.S%a.Length]-'A')*2+(m.D==1?1:0);
		if(f<0 || f>=spr[k].Length || spr[k][f]==null) continue;
		int x=Misc.ScrX(m.O.X), y=Misc.ScrY(m.O.Y);
		if(Actors.Style[k]==Actors.StyleFuzz) Vga.FuzzSpr(x,y,spr[k][f],m.D==0?1:0);
		else Vga.DrawSpr(x,y,spr[k][f],m.D==0?1:0,Actors.Translation[k]);
	}
}

public static uint MixInto(uint hash){
	for(int i=0;i<MaxMn;i++){
		Mon m=mn[i];
		if(m.T==0) continue;
		// The slot index is mixed in, so the same monsters in different slots give a different
		// hash.
		hash=NetProtocol.Mix(hash,(uint)i);
		hash=NetProtocol.Mix(hash,(uint)m.T);
		hash=NetProtocol.Mix(hash,(uint)m.O.X);
		hash=NetProtocol.Mix(hash,(uint)m.O.Y);
		hash=NetProtocol.Mix(hash,(uint)m.St);
		hash=NetProtocol.Mix(hash,(uint)m.Life);
	}
	return hash;
}

public static void Save(BinWriter w){
	int n=MaxMn;
	while(n>0 && mn[n-1].T==0) n--;
	w.Int(n);
	for(int i=0;i<n;i++){
		Mon m=mn[i];
		w.Byte(m.T);
		if(m.T==0) continue;
		int[] v={m.O.X,m.O.Y,m.O.XV,m.O.YV,m.O.VX,m.O.VY,m.O.R,m.O.H,m.D,m.St,m.S,m.Life,m.Tgt,m.Tm,m.Z};
		foreach(int x in v) w.Int(x);
	}
}
public static void Load(BinReader r){
	Init();
	int n=r.Int();
	for(int i=0;i<n;i++){
		Mon m=mn[Math.Min(i,MaxMn-1)];
		m.T=r.Byte();
		if(m.T==0) continue;
		// The fields are read in the order Save writes them.
		m.O.X=r.Int(); m.O.Y=r.Int(); m.O.XV=r.Int(); m.O.YV=r.Int(); m.O.VX=r.Int(); m.O.VY=r.Int(); m.O.R=r.Int(); m.O.H=r.Int();
		m.D=r.Int(); m.St=r.Int(); m.S=r.Int(); m.Life=r.Int(); m.Tgt=r.Int(); m.Tm=r.Int(); m.Z=r.Int();
	}
}
} }
