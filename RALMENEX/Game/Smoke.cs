/*
 * Keeps a fixed pool of smoke puffs: Add takes the first free slot, and Act moves them and counts
 * down their life. Draw picks a frame by age, and Save and Load write only live puffs. A timer of
 * 0 marks a free slot, and Count tracks the live ones.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// Smoke puffs: they drift up and fade, see-through over what is behind (Vga.SmokeSprFunc).
public static class Smoke {
/// <summary>
/// A puff lives 20 ticks; Add drops new puffs silently while all 200 are in use.
/// </summary>
const int MaxSmoke=200, Life=20;
sealed class Puff { public int X,Y,XV,YV,T; }
static readonly Puff[] sm=new Puff[MaxSmoke];
static VgaImage[] spr=new VgaImage[0];
public static int Count;

public static void Alloc(){
	for(int i=0;i<MaxSmoke;i++) sm[i]=new Puff();
	// Uses up to 8 SMOK frames, as many as exist in order; Draw does nothing when none exist.
	int n=0; while(n<8 && Wad.TryGetSprId("SMOK",n,0)>=0) n++;
	spr=new VgaImage[n];
	for(int i=0;i<n;i++) spr[i]=Res.Img(Wad.TryGetSprId("SMOK",i,0));
}
public static void Init(){ for(int i=0;i<MaxSmoke;i++) sm[i].T=0; Count=0; }

public static void Add(int x,int y,int xv,int yv){
	for(int i=0;i<MaxSmoke;i++){
		Puff p=sm[i];
		if(p.T!=0) continue;
		p.X=x; p.Y=y; p.XV=xv; p.YV=yv; p.T=Life;
		Count++;
		return;
	}
}

public static void Act(){
	for(int i=0;i<MaxSmoke;i++){
		Puff p=sm[i];
		if(p.T==0) continue;
		if(--p.T==0){ Count--; continue; }
		p.X+=p.XV; p.Y+=p.YV;
		// Every fourth tick, horizontal drift loses 1 and the rise speeds toward -1, so puffs slow
		// sideways and float up.
		if((p.T&3)==0){ p.XV-=Math.Sign(p.XV); if(p.YV>-1) p.YV--; }
	}
}

public static void Draw(){
	if(spr.Length==0) return;
	for(int i=0;i<MaxSmoke;i++){
		Puff p=sm[i];
		if(p.T==0) continue;
		// The age picks the frame: with 8 frames, a fresh puff (T=20) shows frame 0, and its last
		// tick (T=1) shows 19*8/20 = 7.
		Vga.SprF(Misc.ScrX(p.X),Misc.ScrY(p.Y),spr[(Life-p.T)*spr.Length/Life],Vga.SmokeSprFunc);
	}
}

public static void Save(BinWriter w){
	w.Int(Count);
	for(int i=0;i<MaxSmoke;i++){
		Puff p=sm[i];
		if(p.T!=0){ w.Int(p.X); w.Int(p.Y); w.Int(p.XV); w.Int(p.YV); w.Int(p.T); }
	}
}
public static void Load(BinReader r){
	Init();
	int n=r.Int();
	for(int i=0;i<n;i++){
		int x=r.Int(),y=r.Int(),xv=r.Int(),yv=r.Int(),t=r.Int();
		// Loaded puffs are packed into the first slots; records past the pool size are read and
		// dropped to keep the stream aligned.
		if(i<MaxSmoke){ Puff p=sm[i]; p.X=x; p.Y=y; p.XV=xv; p.YV=yv; p.T=t; Count++; }
	}
}
} }
