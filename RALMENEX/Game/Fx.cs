/*
 * Keeps up to 100 timed effects in reusable slots, where K gives the kind and KNone marks a free
 * slot. Fog and explosion kinds play the frames of a sprite set, each frame held FrameT ticks, and
 * end after the last one. A bubble instead rises one pixel a tick until it leaves liquid or 150
 * ticks pass. Alloc loads the frames once, before Init clears the slots.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// Short effects over the world: teleport and item fog, explosions, bubbles; splashes throw drops (Dots).
public static class Fx {
const int MaxFx=100, FrameT=3;
const int KNone=0,KTfog=1,KIfog=2,KExplode=3,KBubble=4;
sealed class Eff { public int X,Y,K,T; }
static readonly Eff[] fx=new Eff[MaxFx];
// sprite set and its frame letters (0 = A) for each kind
static readonly string[] sprName={null,"TFOG","IFOG","MISL"};
/// <summary>
/// Explosion frames start at letter index 1 of their sprite and the others at 0. Bubbles have no
/// entry in these tables, so Act and Draw handle them before the tables are used.
/// </summary>
static readonly int[] first={0,0,0,1}, frames={0,10,5,3};
static readonly VgaImage[][] spr=new VgaImage[4][];

public static void Alloc(){
	for(int i=0;i<MaxFx;i++) fx[i]=new Eff();
	for(int k=1;k<sprName.Length;k++){
		spr[k]=new VgaImage[frames[k]];
		for(int f=0;f<frames[k];f++){
			int id=Wad.TryGetSprId(sprName[k],first[k]+f,0);
			// A missing sprite frame is stored as null.
			spr[k][f]=id<0?null:Res.Img(id);
		}
	}
}
public static void Init(){ for(int i=0;i<MaxFx;i++) fx[i].K=KNone; }

/// <summary>
/// When every slot is busy the effect is dropped.
/// </summary>
static void Add(int x,int y,int k){
	for(int i=0;i<MaxFx;i++){
		Eff e=fx[i];
		if(e.K!=KNone) continue;
		e.X=x; e.Y=y; e.K=k; e.T=0;
		return;
	}
}

public static void Tfog(int x,int y){ Add(x,y,KTfog); }
public static void Ifog(int x,int y){ Add(x,y,KIfog); }
public static void Explode(int x,int y){ Add(x,y,KExplode); }
public static void Bubble(int x,int y){ Add(x,y,KBubble); }
// drops thrown up from the surface at x,y
public static void Splash(int x,int y){
	for(int n=8;n>0;n--) Dots.Add(x,y-1,Glob.Rand(7)-3,-2-Glob.Rand(4),(byte)(192+Glob.Rand(4)),15+Glob.Rand(10));
}

public static void Act(){
	for(int i=0;i<MaxFx;i++){
		Eff e=fx[i];
		if(e.K==KNone) continue;
		e.T++;
		if(e.K==KBubble){
			if(!Bmap.InLiquid(e.X,e.Y-1) || e.T>150) e.K=KNone;
			else e.Y--;
		} else if(e.T>=frames[e.K]*FrameT) e.K=KNone;
	}
}

public static void Draw(){
	for(int i=0;i<MaxFx;i++){
		Eff e=fx[i];
		if(e.K==KNone) continue;
		// Bubbles are drawn as single pixels, not sprites.
		if(e.K==KBubble) Vga.Dot(Misc.ScrX(e.X),Misc.ScrY(e.Y),80);
		else Vga.Spr(Misc.ScrX(e.X),Misc.ScrY(e.Y),spr[e.K][e.T/FrameT]);
	}
}

public static void Save(BinWriter w){
	int n=0;
	for(int i=0;i<MaxFx;i++) if(fx[i].K!=KNone) n++;
	w.Int(n);
	for(int i=0;i<MaxFx;i++){
		Eff e=fx[i];
		// The kind is written as a byte, which holds the kinds 0..4.
		if(e.K!=KNone){ w.Int(e.X); w.Int(e.Y); w.Byte(e.K); w.Int(e.T); }
	}
}
public static void Load(BinReader r){
	Init();
	int n=r.Int();
	for(int i=0;i<n;i++){
		int x=r.Int(),y=r.Int(),k=r.Byte(),t=r.Int();
		if(i<MaxFx){ fx[i].X=x; fx[i].Y=y; fx[i].K=k; fx[i].T=t; }
	}
}
} }
