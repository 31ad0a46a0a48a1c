using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// Status bar pieces, the two fonts, sounds by short name, the clock.
public static class Misc {
static readonly VgaImage[] sf=new VgaImage[256], bf=new VgaImage[256]; // small STCFN*, big STBF_*
static readonly VgaImage[] stNum=new VgaImage[10];
static VgaImage stMinus, stPrcnt;
static int prx, pry;

static VgaImage Pic(string name){ int id=Wad.FindRes(name); return id<0?null:Res.Img(id); }

public static void InitSt(){
	for(int c=33;c<160;c++){
		sf[c]=Pic("STCFN"+c.ToString("000"));
		bf[c]=Pic("STBF_"+(char)c);
	}
	for(int d=0;d<10;d++) stNum[d]=Pic("STTNUM"+d);
	stMinus=Pic("STTMINUS"); stPrcnt=Pic("STTPRCNT");
}

// the status panel right of the view
public static void ClrSt(){
	Vga.Clr(Vga.SCRW-120,120,World.WO,Game.TwoPl?Vga.SCRH/2:Vga.SCRH,0);
}

public static void Gotoxy(int x,int y){ prx=x; pry=y; }

// the font code of a letter: Cyrillic capitals are 128..159, small letters take the capitals
static int Code(char c){
	if(c>='a'&&c<='z') return c-32;
	if(c<128) return c;
	if(c>='А'&&c<='Я') return c-'А'+128;
	if(c>='а'&&c<='я') return c-'а'+128;
	switch(c){
	case 'Ё': case 'ё': return 133;
	case 'Є': case 'є': return 'E';
	case 'І': case 'і': case 'Ї': case 'ї': return 'I';
	case 'Ў': case 'ў': return 147;
	}
	return ' ';
}

static void Print(VgaImage[] font,int space,string s){
	for(int i=0;i<s.Length;i++){
		int c=Code(s[i]);
		VgaImage p=c>32&&c<160?font[c]:null;
		if(p==null){ prx+=space; continue; }
		Vga.Spr(prx+p.SX,pry+p.SY,p);
		prx+=p.W+1;
	}
}

public static void PrintBf(string format,params object[] args){ Print(bf,8,args.Length==0?format:string.Format(format,args)); }
public static void PrintSf(string text){ Print(sf,4,text); }

// a status bar number ending at x
public static void DrawNum(int x,int y,int n,bool percent){
	if(percent && stPrcnt!=null){ x-=stPrcnt.W; Vga.Spr(x+stPrcnt.SX,y+stPrcnt.SY,stPrcnt); }
	int v=Math.Abs(n);
	do {
		VgaImage p=stNum[v%10];
		if(p!=null){ x-=p.W; Vga.Spr(x+p.SX,y+p.SY,p); }
		v/=10;
	} while(v!=0);
	if(n<0 && stMinus!=null){ x-=stMinus.W; Vga.Spr(x+stMinus.SX,y+stMinus.SY,stMinus); }
}

// "DS"+name
public static Res.Locked GetSnd(string name){ return Res.Lock(Wad.FindRes("DS"+name)); }
public static void Sound(Res.Locked s,int volume){ RALMENEX.Engine.Sound.Play(s,-1,0,volume); }

// 1092 ticks a minute
public static void CalcTime(uint t,out int h,out int m,out int s){
	uint sec=(uint)((ulong)t*60/1092);
	h=(int)(sec/3600); m=(int)(sec/60%60); s=(int)(sec%60);
}

// map pixel -> screen, in the view World.Draw sets up
public static int ScrX(int x){ return x-World.WX+World.WD/2; }
public static int ScrY(int y){ return y-World.WY+World.HT/2+1+World.WO; }
} }
