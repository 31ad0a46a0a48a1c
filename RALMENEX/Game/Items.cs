/*
 * Holds up to 300 pickups, each an Obj that falls under Bmap.Move, and applies an item's effect
 * when a living player's box overlaps it. Load reads map block 5 and sends each thing by its type
 * to the player starts, the deathmatch spots, Spawn or Monsters.Spawn. Act then moves the items,
 * checks the players, and either frees the slot or parks the item for RTime ticks. Take returns
 * false when the player would gain nothing, so the item stays on the floor. Alloc loads the
 * sprites and sounds once, before Init runs.
 */
using System;
using RALMENEX.Engine;

namespace RALMENEX.Game {
// Things of a map (starts, DM spots, items, monsters) and the items lying about: a player takes
// what he touches; in deathmatch a taken item comes back after RTime ticks.
public static class Items {
const int MaxItems=300, ItemR=6, ItemH=12;
// map thing types 100..135, by sprite
static readonly string[] sprName={
	"CLIP","SHEL","ROCK","CELL","AMMO","SBOX","BROK","CELP",
	"STIM","MEDI","BPAK","CSAW","SHOT","SGN2","MGUN","LAUN",
	"PLAS","BFUG","SOUL","SMRT","SMGT","SMBT","MEGA","MEGA",
	"MEGA","MEGA","PINV","PINV","PINV","PINV","AQUA","KEYR",
	"KEYG","KEYB","SUIT","GOR1"};
/// <summary>
/// These are indices into sprName, equal to the map thing type minus 100. IMega and IPinv each
/// start a run of four entries that share a sprite.
/// </summary>
const int IClip=0,IShel=1,IRock=2,ICell=3,IAmmo=4,ISbox=5,IBrok=6,ICelp=7,IStim=8,IMedi=9,IBpak=10,
	ICsaw=11,IShot=12,ISgn2=13,IMgun=14,ILaun=15,IPlas=16,IBfug=17,ISoul=18,IArm1=19,IArm2=20,IArm3=21,
	IMega=22,IPinv=26,IAqua=30,IKeyR=31,IKeyG=32,IKeyB=33,ISuit=34,IGor1=35;
// weapon bits of PlayerData.Wpns
const int WSaw=1<<2,WShot=1<<3,WSgn2=1<<4,WMgun=1<<5,WLaun=1<<6,WPlas=1<<7,WBfug=1<<8;
public const int MaxAmmo=200,MaxShel=50,MaxRock=50,MaxCell=300,MaxFuel=100; // doubled with the backpack (Amul)
const int PowTime=600,AirTime=1000;

sealed class Item { public readonly Obj O=new Obj(); public int T,Tm; }  // T = sprite index + 1, 0 free; Tm > 0 waiting to come back
static readonly Item[] it=new Item[MaxItems];
static readonly VgaImage[][] spr=new VgaImage[sprName.Length][];
static Res.Locked sndItem, sndWpn, sndPow, sndBack;
public static int Count, RTime;

public static void Alloc(){
	for(int i=0;i<MaxItems;i++){ it[i]=new Item(); it[i].O.R=ItemR; it[i].O.H=ItemH; }
	for(int k=0;k<sprName.Length;k++){
		// Counts the frames a sprite has, up to four, stopping at the first missing one.
		int n=0; while(n<4 && Wad.TryGetSprId(sprName[k],n,0)>=0) n++;
		spr[k]=new VgaImage[n];
		for(int f=0;f<n;f++) spr[k][f]=Res.Img(Wad.TryGetSprId(sprName[k],f,0));
	}
	sndItem=Misc.GetSnd("ITEMUP"); sndWpn=Misc.GetSnd("WPNUP"); sndPow=Misc.GetSnd("GETPOW"); sndBack=Misc.GetSnd("ITMBK");
}

public static void Init(){
	for(int i=0;i<MaxItems;i++) it[i].T=0;
	Count=0;
	// The deathmatch spots are reset here because Load refills them from the map.
	Game.DmPNum=0;
}

public static bool Spawn(int type,int x,int y){
	if(type<100 || type>=100+sprName.Length) return false;
	for(int i=0;i<MaxItems;i++){
		Item m=it[i];
		if(m.T!=0) continue;
		// T stores type-99, so type 100 becomes 1 and a used slot never has T of 0. Draw and Act
		// subtract 1 again to get the sprite index.
		m.T=type-99; m.Tm=0;
		m.O.X=x; m.O.Y=y; m.O.XV=m.O.YV=m.O.VX=m.O.VY=0;
		Count++;
		return true;
	}
	return false;
}

// block 5: records of X, Y, Type, Flags (shorts)
public static bool Load(BinReader r,MapBlock b){
	if(b.T!=5) return false;
	for(int n=b.Sz/8;n>0;n--){
		int x=r.Short(),y=r.Short(),t=r.Short(),f=r.Short();
		// Flag bit 2 keeps a thing out of non-deathmatch games, and bit 1 gives the facing. Types
		// 100..199 are items and 200..219 are monster kinds 0..19.
		if((f&2)!=0 && !Game.Dm) continue;
		int d=f&1;
		if(t==1||t==2){
			PlayerData p=t==1?Game.Pl1:Game.Pl2;
			p.O.X=x; p.O.Y=y; p.D=d;
		} else if(t==3){
			// Spots beyond the length of Game.DmPos are ignored.
			if(Game.DmPNum<Game.DmPos.Length){ Game.DmPos[Game.DmPNum]=new Game.Pos{ X=x, Y=y, D=d }; Game.DmPNum++; }
		} else if(t>=100 && t<200) Spawn(t,x,y);
		else if(t>=200 && t<220 && !Monsters.NoMon) Monsters.Spawn(t-200,x,y,d);
	}
	return true;
}

/// <summary>
/// Returns false when the value is already at max, so a full player leaves the item where it is.
/// Otherwise the result is clamped: Life 95 plus 25 with max 100 gives 100.
/// </summary>
static bool Add(ref int v,int n,int max){
	if(v>=max) return false;
	v=Math.Min(max,v+n);
	return true;
}
static bool Weapon(PlayerData p,int bit,ref int ammo,int n,int max){
	bool had=(p.Wpns&bit)!=0;
	p.Wpns|=bit;
	// The non-short-circuit | makes sure the ammo is added even for a new weapon. A weapon the
	// player already owns is taken only if its ammo was not full.
	return Add(ref ammo,n,max)|!had;
}

// the effect of sprite index k on p; false when p can't use it
static bool Take(PlayerData p,int k){
	// Amul doubles every ammo cap, so clips cap at 200, or at 400 with the backpack.
	int m=p.Amul!=0?2:1;
	Res.Locked snd=sndItem;
	bool ok;
	switch(k){
	case IClip: ok=Add(ref p.Ammo,10,MaxAmmo*m); break;
	case IShel: ok=Add(ref p.Shel,4,MaxShel*m); break;
	case IRock: ok=Add(ref p.Rock,1,MaxRock*m); break;
	case ICell: ok=Add(ref p.Cell,40,MaxCell*m); break;
	case IAmmo: ok=Add(ref p.Ammo,50,MaxAmmo*m); break;
	case ISbox: ok=Add(ref p.Shel,25,MaxShel*m); break;
	case IBrok: ok=Add(ref p.Rock,5,MaxRock*m); break;
	case ICelp: ok=Add(ref p.Cell,100,MaxCell*m); break;
	case IStim: ok=Add(ref p.Life,10,100); break;
	case IMedi: ok=Add(ref p.Life,25,100); break;
	case IBpak:
		p.Amul=1;
		// The backpack is always taken, even when every ammo count is already at its doubled cap.
		Add(ref p.Ammo,10,MaxAmmo*2); Add(ref p.Shel,4,MaxShel*2); Add(ref p.Rock,1,MaxRock*2); Add(ref p.Cell,40,MaxCell*2);
		ok=true; break;
	case ICsaw: ok=(p.Wpns&WSaw)==0; p.Wpns|=WSaw; snd=sndWpn; break;
	case IShot: ok=Weapon(p,WShot,ref p.Shel,8,MaxShel*m); snd=sndWpn; break;
	case ISgn2: ok=Weapon(p,WSgn2,ref p.Shel,8,MaxShel*m); snd=sndWpn; break;
	case IMgun: ok=Weapon(p,WMgun,ref p.Ammo,20,MaxAmmo*m); snd=sndWpn; break;
	case ILaun: ok=Weapon(p,WLaun,ref p.Rock,2,MaxRock*m); snd=sndWpn; break;
	case IPlas: ok=Weapon(p,WPlas,ref p.Cell,40,MaxCell*m); snd=sndWpn; break;
	case IBfug: ok=Weapon(p,WBfug,ref p.Cell,40,MaxCell*m); snd=sndWpn; break;
	case ISoul: ok=Add(ref p.Life,100,200); snd=sndPow; break;
	case IArm1: ok=Add(ref p.Armor,100,100); break;
	case IArm2: ok=Add(ref p.Armor,150,150); break;
	case IArm3: ok=Add(ref p.Armor,200,200); break;
	case IAqua: p.Air=AirTime; ok=true; snd=sndPow; break;
	case IKeyR: case IKeyG: case IKeyB:
		// The red, green and blue keys map to bits 1, 2 and 4 of Keys, and a key already held is
		// left lying.
		int key=1<<(k-IKeyR);
		ok=(p.Keys&key)==0; p.Keys|=(byte)key; break;
	case ISuit: p.Suit=PowTime; ok=true; snd=sndPow; break;
	// GOR1 items are never taken, so they stay where they are.
	case IGor1: return false;
	default:
		// Indices 22..25 are taken when life or armor is below 200, and they never lower either
		// value. Indices 26..29 fall through to the invulnerability line.
		if(k>=IMega && k<IMega+4){ ok=p.Life<200||p.Armor<200; p.Life=Math.Max(p.Life,200); p.Armor=Math.Max(p.Armor,200); snd=sndPow; break; }
		p.Invl=PowTime; ok=true; snd=sndPow; break; // PINV
	}
	if(ok) Misc.Sound(snd,128);
	return ok;
}

static bool Touch(Obj a,Obj b){
	// Horizontal overlap is tested by the sum of the radii, and vertical overlap by the spans
	// Y-H..Y. Edges that just touch count horizontally but not vertically.
	return Math.Abs(a.X-b.X)<=a.R+b.R && a.Y-a.H<b.Y && b.Y-b.H<a.Y;
}

public static void Act(){
	for(int i=0;i<MaxItems;i++){
		Item m=it[i];
		if(m.T==0) continue;
		if(m.Tm>0){
			// An item waiting to come back is neither moved nor touched. Only when the wait
			// reaches zero does it count again, appear with fog and play a sound.
			if(--m.Tm==0){ Count++; Fx.Ifog(m.O.X,m.O.Y); Misc.Sound(sndBack,128); }
			continue;
		}
		Bmap.Move(m.O,0);
		// Player 1 is checked first, so when both players touch an item he gets it. The break
		// stops a second take.
		for(int n=0;n<(Game.TwoPl?2:1);n++){
			PlayerData p=n==0?Game.Pl1:Game.Pl2;
			if(p.Life<=0 || !Touch(m.O,p.O) || !Take(p,m.T-1)) continue;
			Count--;
			if(RTime>0) m.Tm=RTime; else m.T=0;
			break;
		}
	}
}

public static void Draw(){
	for(int i=0;i<MaxItems;i++){
		Item m=it[i];
		if(m.T==0 || m.Tm>0) continue;
		VgaImage[] s=spr[m.T-1];
		// Frames advance every 4 ticks, so Game.Time 9 with 3 frames shows frame 9/4%3 = 2.
		if(s.Length!=0) Vga.Spr(Misc.ScrX(m.O.X),Misc.ScrY(m.O.Y),s[(int)(Game.Time/4%(uint)s.Length)]);
	}
}

public static void Save(BinWriter w){
	int n=0;
	for(int i=0;i<MaxItems;i++) if(it[i].T!=0) n++;
	// Items waiting to come back are saved too, together with their remaining time.
	w.Int(RTime); w.Int(n);
	for(int i=0;i<MaxItems;i++){
		Item m=it[i];
		if(m.T!=0){ w.Byte(m.T); w.Int(m.Tm); w.Int(m.O.X); w.Int(m.O.Y); w.Int(m.O.YV); }
	}
}
public static void Load(BinReader r){
	for(int i=0;i<MaxItems;i++) it[i].T=0;
	Count=0;
	RTime=r.Int();
	int n=r.Int();
	for(int i=0;i<n;i++){
		int t=r.Byte(),tm=r.Int(),x=r.Int(),y=r.Int(),yv=r.Int();
		if(i>=MaxItems) continue;
		Item m=it[i];
		m.T=t; m.Tm=tm; m.O.X=x; m.O.Y=y; m.O.YV=yv; m.O.XV=m.O.VX=m.O.VY=0;
		// Only items lying on the floor are counted, matching Act, which raises Count when an item
		// returns.
		if(tm==0) Count++;
	}
}
} }
