using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// Everything that flies and hits: bullets and shot (traced at once), rockets, plasma, the BFG ball and its blast,
// fire, and the monsters' missiles. Owners: -1/-2 a player (PlayerData.Id), 0.. a monster slot, -3 the world.
public static class Weapons {
const int MaxWp=300, FrameT=3, Range=400;
public const int KNone=0,KRocket=1,KPlasma=2,KBall1=3,KBall2=4,KBall7=5,KManf=6,KBfg=7,KBfgHit=8,KBlast=9,
	KPlasmaHit=10,KBall1Hit=11,KBall2Hit=12,KBall7Hit=13,KRevf=14,KFlame=15;
sealed class Wp { public readonly Obj O=new Obj(); public int K,T,D,Own,Tgt; }
static readonly Wp[] wp=new Wp[MaxWp];

// the frame table, sprite set + letter; SpriteAt(frame*2+side)
static readonly string[] frm={"MISLA","MISLB","MISLC","MISLD","PLSSA","PLSSB","PLSEA","PLSEB","PLSEC","PLSED","PLSEE",
	"BAL1A","BAL1B","BAL1C","BAL1D","BAL1E","BAL2A","BAL2B","BFS1A","BFS1B","BAL2C","BAL2D","BAL2E","BAL7A","BAL7B","BAL7C",
	"BFE2A","BFE2B","BFE2C","BFE2D","BAL7D","BAL7E","MANFA","MANFB","FATBA","FATBB","FIREA","FIREB","FIREC","FIRED"};
static readonly VgaImage[] spr=new VgaImage[frm.Length*2];
// per kind: its frames (a missile loops them, a blast plays them once), speed, damage, blast radius, what a hit turns it into
static readonly int[][] anim={null,new[]{0},new[]{4,5},new[]{11,12},new[]{16,17},new[]{23,24},new[]{32,33},new[]{18,19},
	new[]{26,27,28,29},new[]{1,2,3},new[]{6,7,8,9,10},new[]{13,14,15},new[]{20,21,22},new[]{25,30,31},new[]{34,35},new[]{36,37,38,39}};
//                                 Roc Pla B1 B2 B7 Mnf Bfg  BfH Bla PlH B1H B2H B7H Rev Fla
static readonly int[] speed= {0,   12, 16, 8, 8, 10, 10, 12, 0,  0,  0,  0,  0,  0,  8,  6};
static readonly int[] damage={0,   20, 8,  5, 10,15, 12, 100,0,  0,  0,  0,  0,  0,  12, 3};
static readonly int[] radius={0,   40, 0,  0, 0, 0,  32, 80, 0,  0,  0,  0,  0,  0,  32, 0};
static readonly int[] into=  {0,   9,  10, 11,12,13, 9,  8,  0,  0,  0,  0,  0,  0,  9,  0};
static Res.Locked sndExpl, sndHit;

public static void Alloc(){
	for(int i=0;i<MaxWp;i++) wp[i]=new Wp();
	for(int f=0;f<frm.Length;f++)
		for(int s=0;s<2;s++){
			int id=Wad.TryGetSprId(frm[f].Substring(0,4),frm[f][4]-'A',s+1);
			spr[f*2+s]=id<0?null:Res.Img(id);
		}
	sndExpl=Misc.GetSnd("RXPLOD"); sndHit=Misc.GetSnd("FIRXPL");
	Array.Copy(Palette.FlameTable,Vga.FlameTable,16);
}
public static void Init(){ for(int i=0;i<MaxWp;i++) wp[i].K=KNone; }

public static VgaImage SpriteAt(int i){ return i>=0&&i<spr.Length?spr[i]:null; }

public static int CountOf(int k){
	int n=0;
	for(int i=0;i<MaxWp;i++) if(wp[i].K==k) n++;
	return n;
}
public static bool PositionOf(int k,out int x,out int y){
	for(int i=0;i<MaxWp;i++) if(wp[i].K==k){ x=wp[i].O.X; y=wp[i].O.Y; return true; }
	x=y=0; return false;
}

// a missile of kind k from x,y (its middle) toward tx,ty; its slot, -1 when full
public static int Shot(int k,int x,int y,int tx,int ty,int own){
	for(int i=0;i<MaxWp;i++){
		Wp s=wp[i];
		if(s.K!=KNone) continue;
		int dx=tx-x, dy=ty-y, n=Math.Max(1,Math.Max(Math.Abs(dx),Math.Abs(dy)));
		s.K=k; s.T=0; s.Own=own; s.Tgt=0; s.D=dx<0?0:1;
		s.O.R=k==KBfg?6:2; s.O.H=k==KBfg?12:4;
		s.O.X=x; s.O.Y=y+s.O.H/2;
		s.O.XV=dx*speed[k]/n; s.O.YV=dy*speed[k]/n; s.O.VX=s.O.VY=0;
		return i;
	}
	return -1;
}
public static void BfgShot(int x,int y,int tx,int ty,int owner){ Shot(KBfg,x,y,tx,ty,owner); }
// a homing missile after the player with id tgt
public static void Homing(int k,int x,int y,int tx,int ty,int own,int tgt){
	int i=Shot(k,x,y,tx,ty,own);
	if(i>=0) wp[i].Tgt=tgt;
}

// a bullet: traced at once from x,y along xd,yd to a wall, a player or a monster other than own
public static void Gun(int x,int y,int xd,int yd,int dmg,int own){
	int n=Math.Max(Math.Abs(xd),Math.Abs(yd));
	if(n==0) return;
	for(int i=2;i<Range;i+=2){
		int px=x+xd*i/n, py=y+yd*i/n;
		if(Bmap.Solid(px,py,0,1)){ Dots.Spark(x+xd*(i-2)/n,y+yd*(i-2)/n,-Math.Sign(xd)*2,0,3); return; }
		if(Hit(px,py,0,1,dmg,own,0)) return;
	}
}

static bool Touch(PlayerData p,int x,int y,int r,int h,int own){
	if(p.Life<=0 || p.Id==own) return false;
	if(own<0 && own>=-2 && !Game.Dm) return false;      // players hurt each other only in deathmatch
	return Math.Abs(p.O.X-x)<=p.O.R+r && y-h+1<=p.O.Y && y>=p.O.Y-p.O.H+1;
}

// hurts the first player or monster other than own in the box x-r..x+r, y-h+1..y; true if there was one
public static bool Hit(int x,int y,int r,int h,int dmg,int own,int push){
	PlayerData p=null;
	if(Touch(Game.Pl1,x,y,r,h,own)) p=Game.Pl1;
	else if(Game.TwoPl && Touch(Game.Pl2,x,y,r,h,own)) p=Game.Pl2;
	if(p!=null){ Player.Hit(p,dmg,own); p.O.VX+=push; return true; }
	for(int i=Monsters.At(x,y,r,h,0);i>=0;i=Monsters.At(x,y,r,h,i+1)){
		if(i==own) continue;
		Monsters.Hit(i,dmg,own);
		Monsters.Body(i).VX+=push;
		return true;
	}
	return false;
}

// full damage at x,y, less toward the radius; everyone is hurt, the owner too
public static void Explode(int x,int y,int rad,int dmg,int own){
	Blast(Game.Pl1,x,y,rad,dmg,own);
	if(Game.TwoPl) Blast(Game.Pl2,x,y,rad,dmg,own);
	for(int i=Monsters.At(x,y+rad,rad,rad*2+1,0);i>=0;i=Monsters.At(x,y+rad,rad,rad*2+1,i+1)){
		Obj o=Monsters.Body(i);
		int d=Math.Max(Math.Abs(o.X-x),Math.Abs(o.Y-o.H/2-y));
		if(d>=rad) continue;
		o.VX+=Math.Sign(o.X-x)*(rad-d)/8;
		Monsters.Hit(i,dmg*(rad-d)/rad,own);
	}
}
static void Blast(PlayerData p,int x,int y,int rad,int dmg,int own){
	if(p.Life<=0) return;
	int d=Math.Max(Math.Abs(p.O.X-x),Math.Abs(p.O.Y-p.O.H/2-y));
	if(d>=rad) return;
	p.O.VX+=Math.Sign(p.O.X-x)*(rad-d)/8; p.O.VY-=(rad-d)/10;
	Player.Hit(p,dmg*(rad-d)/rad,own);
}

static void Burst(Wp s){
	int k=s.K;
	if(radius[k]>0) Explode(s.O.X,s.O.Y-s.O.H/2,radius[k],damage[k],s.Own);
	if(k!=KFlame) Misc.Sound(radius[k]>0?sndExpl:sndHit,128);
	s.K=into[k]; s.T=0; s.O.XV=s.O.YV=0;
}

public static void Act(){
	for(int i=0;i<MaxWp;i++){
		Wp s=wp[i];
		if(s.K==KNone) continue;
		s.T++;
		if(speed[s.K]==0){ if(s.T>=anim[s.K].Length*FrameT) s.K=KNone; continue; }
		if(s.K==KFlame && s.T>12 || s.T>400){ s.K=KNone; continue; }
		if(s.K==KRevf && s.Tgt!=0){
			PlayerData p=s.Tgt==-2?Game.Pl2:Game.Pl1;
			int ty=p.O.Y-p.O.H/2;
			if(p.Life>0){ s.O.XV+=Math.Sign(p.O.X-s.O.X); s.O.YV+=Math.Sign(ty-s.O.Y); }
		}
		if(s.K==KRocket && (s.T&1)==0) Smoke.Add(s.O.X,s.O.Y-s.O.H/2,0,-1);
		int z=Bmap.Move(s.O,Bmap.MvFly|Bmap.MvNoStep);
		if(s.K==KFlame && (z&Bmap.ZWater)!=0){ s.K=KNone; continue; }
		if((z&(Bmap.ZWall|Bmap.ZCeil|Bmap.ZLand))!=0
			|| Hit(s.O.X,s.O.Y,s.O.R,s.O.H,damage[s.K],s.Own,Math.Sign(s.O.XV))) Burst(s);
	}
}

public static void Draw(){
	for(int i=0;i<MaxWp;i++){
		Wp s=wp[i];
		if(s.K==KNone) continue;
		int[] a=anim[s.K];
		int f=speed[s.K]==0?Math.Min(s.T/FrameT,a.Length-1):s.T/FrameT%a.Length;
		VgaImage p=spr[a[f]*2+s.D];
		int x=Misc.ScrX(s.O.X), y=Misc.ScrY(s.O.Y);
		if(s.K==KFlame){ if(p!=null) Vga.SprF(x,y,p,Vga.FlameSprFunc); }
		else Vga.DrawSpr(x,y,p,s.D==0?1:0,0);
	}
}

public static void Save(BinWriter w){
	int n=0;
	for(int i=0;i<MaxWp;i++) if(wp[i].K!=KNone) n++;
	w.Int(n);
	for(int i=0;i<MaxWp;i++){
		Wp s=wp[i];
		if(s.K==KNone) continue;
		w.Byte(s.K); w.Int(s.O.X); w.Int(s.O.Y); w.Int(s.O.XV); w.Int(s.O.YV); w.Int(s.O.R); w.Int(s.O.H);
		w.Int(s.T); w.Byte(s.D); w.Int(s.Own); w.Int(s.Tgt);
	}
}
public static void Load(BinReader r){
	Init();
	int n=r.Int();
	for(int i=0;i<n;i++){
		Wp s=wp[Math.Min(i,MaxWp-1)];
		s.K=r.Byte(); s.O.X=r.Int(); s.O.Y=r.Int(); s.O.XV=r.Int(); s.O.YV=r.Int(); s.O.R=r.Int(); s.O.H=r.Int();
		s.T=r.Int(); s.D=r.Byte(); s.Own=r.Int(); s.Tgt=r.Int();
		s.O.VX=s.O.VY=0;
	}
}
} }
