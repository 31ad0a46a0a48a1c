/*
 * Reads a map lump into editable arrays and lists and writes it back in the same block layout.
 * Read checks the header, then walks blocks of type, storage and size until a type 0 block or the
 * end of the data, handing each one to ReadBlock. It throws Fatal on a truncated or unknown block.
 * Write always emits every block in a fixed order, keeping each layer's raw or RLE storage and the
 * wall slot count it was read with, and closes with a type 0 block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RALMENEX.Engine;

namespace RALMENEX.Game {
/// <summary>A thing of a map: start, DM spot, item (100..135) or monster (200..219).</summary>
public sealed class MapThing {
	public short X, Y, Type, Flags;
	public MapThing Clone(){ return (MapThing)MemberwiseClone(); }
}

/// <summary>A switch of a map: its cell, its type and flags, the target cell A,B.</summary>
public sealed class MapSwitch {
	public byte X, Y, Type, Flags, A, B;
	public short Param;
	public MapSwitch Clone(){ return (MapSwitch)MemberwiseClone(); }
}

/// <summary>
/// The map lump as data: the header, then typed blocks (-1 source, 1 walls, 2/3/4 layers raw or
/// RLE, 5 things, 6 switches, 7 music, 8 sky, 0 end) as Game.LoadMap and World.Load read them.
/// </summary>
public sealed class MapFile {
	/// <summary>
	/// Each layer holds one byte per cell of the World field.
	/// </summary>
	const int N=World.FLDW*World.FLDH;
	static readonly Encoding Latin1=Encoding.GetEncoding(28591);

	public readonly string[] WallName=new string[256];
	public readonly byte[] WallType=new byte[256];
	public readonly byte[] Back=new byte[N], Type=new byte[N], Front=new byte[N];
	public readonly List<MapThing> Things=new List<MapThing>();
	public readonly List<MapSwitch> Switches=new List<MapSwitch>();
	public int Sky=1;
	public string Music="";
	public string Source="";

	/// <summary>
	/// This is the header for new maps. Read replaces it with the lump's first ten bytes, so Write
	/// keeps those bytes.
	/// </summary>
	byte[] head={(byte)'D',(byte)'o',(byte)'o',(byte)'m',(byte)'2',(byte)'D',26,0,1,0};
	int walls;                  // wall slots in the lump, empty ones at the end included
	readonly int[] store={1,1,1}; // layer storage: 0 raw, 1 RLE

	public MapFile(){ for(int i=0;i<256;i++) WallName[i]=""; }

	public static MapFile CreateEmpty(string wallName){
		var m=new MapFile();
		// Wall slot 0 stays empty, and slot 1 gets the given name.
		m.WallName[1]=wallName??"";
		return m;
	}

	public static MapFile Read(byte[] d, string name){
		if(d==null || d.Length<10 || Latin1.GetString(d,0,6)!="Doom2D" || d[6]!=26) throw new Fatal(name+" не является уровнем");
		var m=new MapFile();
		Buffer.BlockCopy(d,0,m.head,0,10);
		int p=10;
		// A block header is 8 bytes: a short type, a short storage and an int size. A trailing
		// fragment shorter than 8 bytes ends the reading.
		while(p+8<=d.Length){
			int t=BitConverter.ToInt16(d,p), st=BitConverter.ToInt16(d,p+2), sz=BitConverter.ToInt32(d,p+4);
			p+=8;
			if(t==0) break;
			// The size is checked against the bytes left before ReadBlock sees it.
			if(sz<0 || sz>d.Length-p) throw new Fatal(string.Format("Блок {0} обрезан в уровне {1}",t,name));
			if(!m.ReadBlock(d,p,t,st,sz)) throw new Fatal(string.Format("Неизвестный блок {0}({1}) в уровне {2}",t,st,name));
			p+=sz;
		}
		return m;
	}

	bool ReadBlock(byte[] d, int p, int t, int st, int sz){
		var r=new BinReader(d,p);
		switch(t){
		case -1: Source=Latin1.GetString(d,p,sz); return true;
		case 1:
			// Each wall record is 9 bytes, an 8-byte name and a type, filling slots 1..255. A
			// 20-byte block gives 2 slots, and the extra bytes are skipped.
			for(walls=0;walls<255 && (walls+1)*9<=sz;walls++){ WallName[walls+1]=r.Name8(); WallType[walls+1]=r.Byte(); }
			return true;
		case 2: case 3: case 4:
			byte[] l=t==2?Back:t==3?Type:Front;
			store[t-2]=st;
			if(st==1){ World.UnpackRle(d,p,sz,l); return true; }
			// A raw layer needs at least N bytes, and any storage value other than 0 or 1 rejects
			// the map.
			if(st!=0 || sz<N) return false;
			Buffer.BlockCopy(d,p,l,0,N);
			return true;
		case 5:
			// Records are 8 bytes each, and a partial record at the end is ignored.
			for(int i=0;i<sz/8;i++) Things.Add(new MapThing{ X=r.Short(), Y=r.Short(), Type=r.Short(), Flags=r.Short() });
			return true;
		case 6:
			for(int i=0;i<sz/8;i++) Switches.Add(new MapSwitch{ X=r.Byte(), Y=r.Byte(), Type=r.Byte(), Flags=r.Byte(), A=r.Byte(), B=r.Byte(), Param=r.Short() });
			return true;
		case 7: Music=sz>=8?r.Name8():""; return true;
		case 8: Sky=r.Short(); return true;
		}
		return false;
	}

	public byte[] Write(){
		var w=new BinWriter();
		w.Bytes(head);
		if(!string.IsNullOrEmpty(Source)) Block(w,-1,0,Latin1.GetBytes(Source));
		int n=walls;
		// Slots up to the count read are written even when empty, and the range grows only as far
		// as the last named slot beyond it.
		for(int i=n+1;i<256;i++) if(!string.IsNullOrEmpty(WallName[i])) n=i;
		var b=new BinWriter();
		for(int i=1;i<=n;i++){ b.Name8(WallName[i]); b.Byte(WallType[i]); }
		Block(w,1,0,b.ToArray());
		Block(w,2,store[0],Pack(Back,store[0]));
		Block(w,3,store[1],Pack(Type,store[1]));
		Block(w,4,store[2],Pack(Front,store[2]));
		b=new BinWriter();
		foreach(var t in Things){ b.Short(t.X); b.Short(t.Y); b.Short(t.Type); b.Short(t.Flags); }
		Block(w,5,0,b.ToArray());
		b=new BinWriter();
		foreach(var s in Switches){ b.Byte(s.X); b.Byte(s.Y); b.Byte(s.Type); b.Byte(s.Flags); b.Byte(s.A); b.Byte(s.B); b.Short(s.Param); }
		Block(w,6,0,b.ToArray());
		b=new BinWriter(); b.Name8(Music);
		Block(w,7,0,b.ToArray());
		b=new BinWriter(); b.Short(Sky);
		Block(w,8,0,b.ToArray());
		Block(w,0,0,new byte[0]);
		return w.ToArray();
	}

	static void Block(BinWriter w, int t, int st, byte[] data){
		w.Short(t); w.Short(st); w.Int(data.Length); w.Bytes(data);
	}

	// RLE as World.UnpackRle reads it: 255, count, value for runs of 4 and more and for 255 itself
	static byte[] Pack(byte[] l, int st){
		// Raw storage returns the layer array itself.
		if(st==0) return l;
		var w=new BinWriter();
		for(int i=0;i<l.Length;){
			int n=1;
			while(i+n<l.Length && l[i+n]==l[i] && n<65535) n++;
			// A run of 4 or more, or any byte equal to 255, becomes 255, count, value. Six zeros
			// give 255, 6, 0 and a single 255 gives 255, 1, 255, so a data byte is never read as
			// the marker.
			if(n>=4 || l[i]==255){ w.Byte(255); w.Short(n); w.Byte(l[i]); }
			else for(int k=0;k<n;k++) w.Byte(l[i]);
			i+=n;
		}
		return w.ToArray();
	}

	public string Summary(){
		int n=0;
		// This counts the named wall slots, not the slot count from the lump.
		for(int i=1;i<256;i++) if(!string.IsNullOrEmpty(WallName[i])) n++;
		return string.Format("{0}стен {1}, вещей {2}, кнопок {3}, небо {4}, музыка {5}",
			string.IsNullOrEmpty(Source)?"":Source+": ",n,Things.Count,Switches.Count,Sky,string.IsNullOrEmpty(Music)?"нет":Music);
	}
}
}
