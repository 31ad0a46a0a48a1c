/*
 * Keeps a coarse grid of 32-pixel blocks, where bit 1 marks solid field cells and other bits are
 * set with Mark and cleared with Clear. Move works on the fine field cells: it applies lifts,
 * sinking or gravity to YV, then walks the object one pixel at a time, first along X, climbing
 * steps up to StepH, then along Y. It returns Z flags for everything the object touched. RemapFld
 * must run after the field changes, and it clears NeedRemap.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// The block map for collision, and the movement of objects against the field.
// An Obj stands on its feet: X,Y is the bottom centre, the box is X-R..X+R, Y-H+1..Y.
// XV,YV is its own speed; VX,VY a push from outside that dies down by 1 a tick.
public static class Bmap {
// cell types of World.Fld (the editor's list), and two the switches make
public const int CEmpty=0,CWall=1,CDoor=2,CWater=3,CStep=4,CAcid1=5,CAcid2=6,CLava=7,CTrap=8,CLiftUp=9,CLiftDown=10;
public const int COpenDoor=11,COpenTrap=12;

/// <summary>
/// Grid size in blocks: the field's pixel size divided by 32.
/// </summary>
public const int BlkSize=32, BlkW=World.FLDW*World.CELW/BlkSize, BlkH=World.FLDH*World.CELH/BlkSize;
static readonly byte[] map=new byte[BlkW*BlkH];
public static bool NeedRemap;

public const int MvFly=1,MvNoStep=2;
public const int ZWall=1,ZCeil=2,ZLand=4,ZWater=8,ZUnder=16,ZAcid1=32,ZAcid2=64,ZLava=128,ZLift=256;
public const int Grav=1,MaxFall=14,MaxSink=2,LiftV=4,StepH=8;

static bool SolidType(int t){ return t==CWall||t==CDoor||t==CTrap; }
static bool LiquidType(int t){ return t==CWater||t==CAcid1||t==CAcid2||t==CLava; }

public static void RemapFld(){
	NeedRemap=false;
	Array.Clear(map,0,map.Length);
	// Each solid field cell sets bit 1 in the block holding its top-left corner.
	for(int y=0;y<World.FLDH;y++) for(int x=0;x<World.FLDW;x++)
		if(SolidType(World.Fld[y*World.FLDW+x])) map[(y*World.CELH/BlkSize)*BlkW+x*World.CELW/BlkSize]|=1;
}

public static void Clear(int mask){
	// Clearing bit 1 here also erases the wall bits until the next RemapFld.
	byte m=(byte)~mask;
	for(int i=0;i<map.Length;i++) map[i]&=m;
}

static void Blocks(int x,int y,int r,int h,out int x1,out int y1,out int x2,out int y2){
	x1=Math.Max(0,(x-r)/BlkSize); x2=Math.Min(BlkW-1,(x+r)/BlkSize);
	// Edges are clamped, so a box partly off the field reads only blocks on it.
	y1=Math.Max(0,(y-h+1)/BlkSize); y2=Math.Min(BlkH-1,y/BlkSize);
}

public static void Mark(Obj o,int flag){
	int x1,y1,x2,y2; Blocks(o.X,o.Y,o.R,o.H,out x1,out y1,out x2,out y2);
	for(int y=y1;y<=y2;y++) for(int x=x1;x<=x2;x++) map[y*BlkW+x]|=(byte)flag;
}

public static int Flags(int x,int y,int r,int h){
	int x1,y1,x2,y2,f=0; Blocks(x,y,r,h,out x1,out y1,out x2,out y2);
	for(int j=y1;j<=y2;j++) for(int i=x1;i<=x2;i++) f|=map[j*BlkW+i];
	return f;
}

public static int Cell(int x,int y){
	// Everything outside the field counts as wall, so objects cannot leave it.
	if(x<0||y<0) return CWall;
	x/=World.CELW; y/=World.CELH;
	if(x>=World.FLDW||y>=World.FLDH) return CWall;
	return World.Fld[y*World.FLDW+x];
}

// one bit per cell type under the box
static int Types(int x,int y,int r,int h){
	int m=0;
	int x1=(x-r)>>3, x2=(x+r)>>3, y1=(y-h+1)>>3, y2=y>>3;
	for(int j=y1;j<=y2;j++) for(int i=x1;i<=x2;i++) m|=1<<Cell(i*World.CELW,j*World.CELH);
	return m;
}

public static bool Solid(int x,int y,int r,int h){
	return (Types(x,y,r,h)&(1<<CWall|1<<CDoor|1<<CTrap))!=0;
}

public static bool InLiquid(int x,int y){ return LiquidType(Cell(x,y)); }

// the feet row y stands on a step cell's top
static bool OnStep(int x,int y,int r){
	// Only when y+1 is a multiple of 8 can the feet rest on a step top.
	if(((y+1)&7)!=0) return false;
	return (Types(x,y+1,r,1)&1<<CStep)!=0;
}

static bool Ground(Obj o){ return Solid(o.X,o.Y+1,o.R,1)||OnStep(o.X,o.Y,o.R); }

public static int Move(Obj o,int mode){
	int z=0;
	bool wet=InLiquid(o.X,o.Y-o.H/2);
	int t=Types(o.X,o.Y,o.R,o.H);
	if((mode&MvFly)==0){
		if((t&(1<<CLiftUp|1<<CLiftDown))!=0){
			z|=ZLift;
			// On a lift up, YV falls by 2 a tick to at least -LiftV; on a lift down it rises by 1
			// to at most LiftV. In liquid it rises only to MaxSink; otherwise gravity adds 1 up to
			// MaxFall.
			if((t&1<<CLiftUp)!=0){ if((o.YV-=2)<-LiftV) o.YV=-LiftV; }
			else if(++o.YV>LiftV) o.YV=LiftV;
		} else if(wet){ if(++o.YV>MaxSink) o.YV=MaxSink; }
		else if((o.YV+=Grav)>MaxFall) o.YV=MaxFall;
	}
	// Stepping needs ground under the feet before the move starts.
	bool step=(mode&MvNoStep)==0 && Ground(o);
	int dx=o.XV+o.VX, s=Math.Sign(dx);
	for(;dx!=0;dx-=s){
		if(!Solid(o.X+s,o.Y,o.R,o.H)){ o.X+=s; continue; }
		int u=1;
		// u ends at the smallest rise, up to StepH, that clears the box one pixel over; the climb
		// also needs the space above the current spot to be clear.
		if(step) while(u<=StepH && Solid(o.X+s,o.Y-u,o.R,o.H)) u++;
		if(!step||u>StepH||Solid(o.X,o.Y-u,o.R,o.H)){ z|=ZWall; o.VX=0; break; }
		o.X+=s; o.Y-=u;
	}
	int dy=o.YV+o.VY; s=Math.Sign(dy);
	for(;dy!=0;dy-=s){
		// Step cells are not solid, so only a fall onto a step top stops the object there.
		if(s>0 && OnStep(o.X,o.Y,o.R)){ z|=ZLand; break; }
		if(!Solid(o.X,o.Y+s,o.R,o.H)){ o.Y+=s; continue; }
		z|=s>0?ZLand:ZCeil;
		break;
	}
	if((z&ZCeil)!=0){ if(o.YV<0) o.YV=0; if(o.VY<0) o.VY=0; }
	if(Ground(o)) z|=ZLand;
	if((z&ZLand)!=0){ if(o.YV>0) o.YV=0; if(o.VY>0) o.VY=0; }
	// Outside pushes decay one unit toward zero on every call.
	o.VX-=Math.Sign(o.VX); o.VY-=Math.Sign(o.VY);
	if(InLiquid(o.X,o.Y-o.H/2)){
		z|=ZWater;
		// Splashes only when the object enters liquid on this call and is not rising; the loop
		// finds the surface within the object's height.
		if(!wet && o.YV+o.VY>=0){
			int y=o.Y-o.H/2;
			while(InLiquid(o.X,y-1) && y>o.Y-o.H) y--;
			Fx.Splash(o.X,y);
		}
	}
	// Set when the top row of the box is in liquid.
	if(InLiquid(o.X,o.Y-o.H+1)) z|=ZUnder;
	t=Types(o.X,o.Y,o.R,o.H);
	if((t&1<<CAcid1)!=0) z|=ZAcid1;
	if((t&1<<CAcid2)!=0) z|=ZAcid2;
	if((t&1<<CLava)!=0) z|=ZLava;
	return z;
}
} }
