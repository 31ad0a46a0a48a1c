/*
 * A fixed pool of 400 particles, each moved one pixel at a time through Bmap so it stops at walls,
 * bounces and fades out when its timer runs out. Alloc must run once before Init, Add, Act or
 * Draw, because they all reuse the preallocated Dot objects. A slot with T of 0 is free, and Count
 * tracks the busy ones.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// Blood and sparks: single pixels that fall, bounce off walls and fade.
public static class Dots {
const int MaxDots=400;
sealed class Dot { public int X,Y,XV,YV,T; public byte C; }
static readonly Dot[] dot=new Dot[MaxDots];
public static int Count;

public static void Alloc(){ for(int i=0;i<MaxDots;i++) dot[i]=new Dot(); }
public static void Init(){ for(int i=0;i<MaxDots;i++) dot[i].T=0; Count=0; }

public static void Add(int x,int y,int xv,int yv,byte color,int time){
	// Nothing is added inside a wall or with no lifetime, and when every slot is busy the dot is
	// silently dropped.
	if(time<=0 || Bmap.Solid(x,y,0,1)) return;
	for(int i=0;i<MaxDots;i++){
		Dot d=dot[i];
		if(d.T!=0) continue;
		d.X=x; d.Y=y; d.XV=xv; d.YV=yv; d.C=color; d.T=time;
		Count++;
		return;
	}
}

public static void Blood(int x,int y,int xv,int yv,int n){
	for(;n>0;n--) Add(x,y,xv/2+Glob.Rand(7)-3,yv/2-Glob.Rand(5),(byte)(176+Glob.Rand(6)),40+Glob.Rand(40));
}
public static void Spark(int x,int y,int xv,int yv,int n){
	for(;n>0;n--) Add(x,y,xv/2+Glob.Rand(9)-4,yv/2-Glob.Rand(6),(byte)(160+Glob.Rand(5)),3+Glob.Rand(5));
}

public static void Act(){
	for(int i=0;i<MaxDots;i++){
		Dot d=dot[i];
		if(d.T==0) continue;
		// The timer counts down before any movement, so a dot added with time 1 is freed on its
		// next Act without moving.
		if(--d.T==0){ Count--; continue; }
		if(++d.YV>Bmap.MaxFall) d.YV=Bmap.MaxFall;
		int s=Math.Sign(d.XV);
		for(int n=Math.Abs(d.XV);n>0;n--){
			// Hitting a wall sideways reverses and halves the speed, so XV 5 becomes -5/2 = -2.
			if(Bmap.Solid(d.X+s,d.Y,0,1)){ d.XV=-d.XV/2; break; }
			d.X+=s;
		}
		s=Math.Sign(d.YV);
		for(int n=Math.Abs(d.YV);n>0;n--){
			// A floor or ceiling sends back a third of the vertical speed, so YV 9 becomes -3, and
			// halves XV as friction.
			if(Bmap.Solid(d.X,d.Y+s,0,1)){ d.YV=-d.YV/3; d.XV/=2; break; }
			d.Y+=s;
		}
	}
}

public static void Draw(){
	for(int i=0;i<MaxDots;i++)
		if(dot[i].T!=0) Vga.Dot(Misc.ScrX(dot[i].X),Misc.ScrY(dot[i].Y),dot[i].C);
}

public static void Save(BinWriter w){
	w.Int(Count);
	for(int i=0;i<MaxDots;i++){
		Dot d=dot[i];
		if(d.T==0) continue;
		w.Int(d.X); w.Int(d.Y); w.Int(d.XV); w.Int(d.YV); w.Int(d.T); w.Byte(d.C);
	}
}
public static void Load(BinReader r){
	Init();
	int n=r.Int();
	for(int i=0;i<n;i++){
		int x=r.Int(),y=r.Int(),xv=r.Int(),yv=r.Int(),t=r.Int();
		byte c=r.Byte();
		// Records beyond the pool are still read so the stream stays aligned, then dropped.
		if(i<MaxDots){ Dot d=dot[i]; d.X=x; d.Y=y; d.XV=xv; d.YV=yv; d.T=t; d.C=c; Count++; }
	}
}
} }
