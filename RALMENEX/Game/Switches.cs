using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// The switches of a map. Each sits on a cell X,Y and acts on the cell A,B (a door, trap or lift is
// the whole patch of its cells around A,B). Types: 1 exit, 2 close door, 3 door, 4 door for 5 s,
// 5 press the switch at A,B, 6 teleport to A,B, 7 lift, 8 lift up, 9 lift down, 10 trap (opens
// the trap floor), 11 close trap, 12 open door, 13 secret exit, 14 secret.
// Flags: 1 player presses, 2 monster presses, 4 player near, 8 monster near, 16/32/64 needs the
// red/green/blue key.
public static class Switches {
const int MaxSw=100, N=World.FLDW*World.FLDH, Wait=18, DoorTime=100;
public const int SExit=1,SClose=2,SDoor=3,SDoor5=4,SPress=5,STeleport=6,SLift=7,SLiftUp=8,SLiftDown=9,
	STrap=10,SCloseTrap=11,SOpen=12,SSecretExit=13,SSecret=14;
static readonly string[] names={"","выход","закрыть дверь","дверь","дверь 5","нажать","телепорт","лифт",
	"лифт вверх","лифт вниз","ловушка","закрыть ловушку","открыть дверь","секретный выход","тайник"};
sealed class Sw { public int X,Y,T,F,A,B,P,Tm,D; }  // Tm: no pressing again yet; D: door 5 timer, or a secret found
static readonly Sw[] sw=new Sw[MaxSw];
static int num;
// wall pictures of the open door and trap cells, put back when they close
static readonly byte[] hidB=new byte[N], hidF=new byte[N];
static readonly int[] reg=new int[N];
static int regN;
static Res.Locked sndSw, sndOpen, sndClose, sndLift, sndTele;
public static int Secrets;

public static void Alloc(){
	for(int i=0;i<MaxSw;i++) sw[i]=new Sw();
	sndSw=Misc.GetSnd("SWTCHN"); sndOpen=Misc.GetSnd("DOROPN"); sndClose=Misc.GetSnd("DORCLS");
	sndLift=Misc.GetSnd("PSTART"); sndTele=Misc.GetSnd("TELEPT");
}

public static void Init(){
	num=0; Secrets=0;
	Array.Clear(hidB,0,N); Array.Clear(hidF,0,N);
}

// block 6: records of X, Y, Type, Flags, A, B (bytes), Param (short)
public static bool Load(BinReader r,MapBlock b){
	if(b.T!=6) return false;
	for(int n=b.Sz/8;n>0;n--){
		Sw s=num<MaxSw?sw[num++]:new Sw();
		s.X=r.Byte(); s.Y=r.Byte(); s.T=r.Byte(); s.F=r.Byte(); s.A=r.Byte(); s.B=r.Byte(); s.P=r.Short();
		s.Tm=0; s.D=0;
		if(s.T==SSecret) Secrets++;
	}
	return true;
}

// the patch of cells of type c1 or c2 around x,y
static void Region(int x,int y,int c1,int c2){
	regN=0;
	if(x<0||y<0||x>=World.FLDW||y>=World.FLDH) return;
	int c=World.Fld[y*World.FLDW+x];
	if(c!=c1 && c!=c2) return;
	var seen=new bool[N];
	int top=0;
	seen[y*World.FLDW+x]=true; reg[regN++]=y*World.FLDW+x;
	while(top<regN){
		int i=reg[top++], cx=i%World.FLDW, cy=i/World.FLDW;
		for(int d=0;d<4;d++){
			int nx=cx+(d==0?1:d==1?-1:0), ny=cy+(d==2?1:d==3?-1:0);
			if(nx<0||ny<0||nx>=World.FLDW||ny>=World.FLDH) continue;
			int j=ny*World.FLDW+nx;
			if(seen[j]) continue;
			c=World.Fld[j];
			if(c!=c1 && c!=c2) continue;
			seen[j]=true; reg[regN++]=j;
		}
	}
}

static bool Occupied(PlayerData p,int x,int y){
	return p.Life>0 && p.O.X+p.O.R>=x && p.O.X-p.O.R<x+World.CELW && p.O.Y>=y && p.O.Y-p.O.H<y+World.CELH-1;
}

// opens (closed -> open) or closes the region found; closing waits while someone is inside
static bool SetRegion(int closed,int open,bool opening){
	if(regN==0) return false;
	if(!opening){
		for(int k=0;k<regN;k++){
			int x=reg[k]%World.FLDW*World.CELW, y=reg[k]/World.FLDW*World.CELH;
			if(Occupied(Game.Pl1,x,y) || Game.TwoPl && Occupied(Game.Pl2,x,y)) return false;
			if((Bmap.Flags(x+World.CELW/2,y+World.CELH-1,World.CELW/2,World.CELH)&8)!=0) return false;
		}
	}
	bool changed=false;
	for(int k=0;k<regN;k++){
		int i=reg[k];
		if(World.Fld[i]==(opening?closed:open)){
			changed=true;
			World.Fld[i]=(byte)(opening?open:closed);
			if(opening){ hidB[i]=World.FldB[i]; hidF[i]=World.FldF[i]; World.FldB[i]=0; World.FldF[i]=0; }
			else { World.FldB[i]=hidB[i]; World.FldF[i]=hidF[i]; hidB[i]=0; hidF[i]=0; }
		}
	}
	if(!changed) return false;
	Bmap.NeedRemap=true;
	Misc.Sound(opening?sndOpen:sndClose,128);
	return true;
}

static bool Door(Sw s,int how){ // how: 1 open, 0 close, 2 toggle
	Region(s.A,s.B,Bmap.CDoor,Bmap.COpenDoor);
	if(regN==0) return false;
	bool opening=how==2?World.Fld[reg[0]]==Bmap.CDoor:how==1;
	return SetRegion(Bmap.CDoor,Bmap.COpenDoor,opening);
}

static void Lift(Sw s,int how){ // 1 up, 0 down, 2 toggle
	Region(s.A,s.B,Bmap.CLiftUp,Bmap.CLiftDown);
	if(regN==0) return;
	bool up=how==2?World.Fld[reg[0]]==Bmap.CLiftDown:how==1;
	for(int k=0;k<regN;k++) World.Fld[reg[k]]=(byte)(up?Bmap.CLiftUp:Bmap.CLiftDown);
	Misc.Sound(sndLift,128);
}

static void Fire(Sw s,Obj o,PlayerData p){
	s.Tm=Wait;
	int c=s.Y*World.FLDW+s.X;
	if(World.WalSwp[World.FldB[c]]!=World.FldB[c] || World.WalSwp[World.FldF[c]]!=World.FldF[c]){
		World.FldB[c]=World.WalSwp[World.FldB[c]]; World.FldF[c]=World.WalSwp[World.FldF[c]];
		Misc.Sound(sndSw,128);
	}
	switch(s.T){
	case SExit: if(p!=null) Game.Exit=1; break;
	case SSecretExit: if(p!=null) Game.Exit=2; break;
	case SSecret: if(p!=null && s.D==0){ s.D=1; p.Secrets++; } break;
	case SOpen: Door(s,1); break;
	case SClose: Door(s,0); break;
	case SDoor: Door(s,2); break;
	case SDoor5: if(Door(s,1)) s.D=DoorTime; break;
	case SPress:
		for(int i=0;i<num;i++) if(sw[i].X==s.A && sw[i].Y==s.B && sw[i].Tm==0) Fire(sw[i],o,p);
		break;
	case STeleport:
		Fx.Tfog(o.X,o.Y);
		o.X=s.A*World.CELW+World.CELW/2; o.Y=s.B*World.CELH+World.CELH-1;
		o.XV=o.YV=o.VX=o.VY=0;
		Fx.Tfog(o.X,o.Y);
		Misc.Sound(sndTele,128);
		break;
	case SLift: Lift(s,2); break;
	case SLiftUp: Lift(s,1); break;
	case SLiftDown: Lift(s,0); break;
	case STrap: Region(s.A,s.B,Bmap.CTrap,Bmap.COpenTrap); SetRegion(Bmap.CTrap,Bmap.COpenTrap,true); break;
	case SCloseTrap: Region(s.A,s.B,Bmap.CTrap,Bmap.COpenTrap); SetRegion(Bmap.CTrap,Bmap.COpenTrap,false); break;
	}
}

// Fires the switches whose cell o's box touches, when (flags & how) != 0 and keys hold the keys they
// need. how: 1 player presses, 2 monster presses, 4 player near, 8 monster near; p null for a monster.
public static bool Press(Obj o,int how,int keys,PlayerData p){
	bool any=false;
	for(int i=0;i<num;i++){
		Sw s=sw[i];
		if(s.Tm>0 || (s.F&how)==0) continue;
		int need=s.F>>4&7;
		if((keys&need)!=need) continue;
		int x=s.X*World.CELW, y=s.Y*World.CELH;
		if(o.X+o.R<x || o.X-o.R>=x+World.CELW || o.Y<y || o.Y-o.H+1>=y+World.CELH) continue;
		Fire(s,o,p);
		any=true;
	}
	return any;
}

// the cheat: every closed door opens
public static int OpenDoors(){
	int n=0;
	for(int i=0;i<N;i++){
		if(World.Fld[i]!=Bmap.CDoor) continue;
		World.Fld[i]=Bmap.COpenDoor;
		hidB[i]=World.FldB[i]; hidF[i]=World.FldF[i]; World.FldB[i]=0; World.FldF[i]=0;
		n++;
	}
	if(n>0){ Bmap.NeedRemap=true; Misc.Sound(sndOpen,128); }
	return n;
}

public static void Act(){
	for(int i=0;i<num;i++){
		Sw s=sw[i];
		if(s.Tm>0) s.Tm--;
		if(s.T==SDoor5 && s.D>0 && --s.D==0 && !Door(s,0)){
			Region(s.A,s.B,Bmap.CDoor,Bmap.COpenDoor);
			for(int k=0;k<regN;k++) if(World.Fld[reg[k]]==Bmap.COpenDoor){ s.D=1; break; } // someone in the way: again next tick
		}
	}
	if(Game.Pl1.Life>0) Press(Game.Pl1.O,4,Game.Pl1.Keys,Game.Pl1);
	if(Game.TwoPl && Game.Pl2.Life>0) Press(Game.Pl2.O,4,Game.Pl2.Keys,Game.Pl2);
}

public static void PlacePlayerOnExit(PlayerData p){
	for(int i=0;i<num;i++){
		if(sw[i].T!=SExit) continue;
		p.O.X=sw[i].X*World.CELW+World.CELW/2; p.O.Y=sw[i].Y*World.CELH+World.CELH-1;
		p.O.XV=p.O.YV=p.O.VX=p.O.VY=0;
		return;
	}
}

public static void Dump(){
	Console.WriteLine("MAP"+Game.Map.ToString("00")+": "+num+" switches, "+Secrets+" secrets");
	for(int i=0;i<num;i++){
		Sw s=sw[i];
		string f="";
		string[] fl={"игрок наж.","монстр наж.","игрок близко","монстр близко","красный ключ","зеленый ключ","синий ключ"};
		for(int k=0;k<fl.Length;k++) if((s.F&1<<k)!=0) f+=(f.Length>0?", ":"")+fl[k];
		Console.WriteLine(string.Format("{0,3}: {1,2},{2,-2} {3,-2} {4,-16} -> {5,2},{6,-2} param {7} [{8}]",
			i,s.X,s.Y,s.T,s.T<names.Length?names[s.T]:"кнопка "+s.T,s.A,s.B,s.P,f));
	}
}

public static void Save(BinWriter w){
	w.Int(num); w.Int(Secrets);
	for(int i=0;i<num;i++){
		Sw s=sw[i];
		w.Byte(s.X); w.Byte(s.Y); w.Byte(s.T); w.Byte(s.F); w.Byte(s.A); w.Byte(s.B); w.Short(s.P); w.Int(s.Tm); w.Int(s.D);
	}
	w.Bytes(hidB); w.Bytes(hidF);
}
public static void Load(BinReader r){
	num=r.Int(); Secrets=r.Int();
	for(int i=0;i<num;i++){
		Sw s=sw[i];
		s.X=r.Byte(); s.Y=r.Byte(); s.T=r.Byte(); s.F=r.Byte(); s.A=r.Byte(); s.B=r.Byte(); s.P=r.Short(); s.Tm=r.Int(); s.D=r.Int();
	}
	r.ReadInto(hidB); r.ReadInto(hidF);
}
} }
