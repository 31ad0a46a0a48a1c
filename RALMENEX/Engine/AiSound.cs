using System;
using RALMENEX.Audio;

namespace RALMENEX.Engine
{
	// Звуки собственного набора: род звука угадывается по имени DS* (взрыв, выстрел, сигнал, механизм,
	// крик, боль, рык), высоту и длину слегка сдвигает хеш имени, так что у каждого чудовища свой голос.
	// Как и у инструментов, генератор целочисленный и от запуска к запуску дает те же байты.
	internal static class AiSound
	{
		// Ключевые части имени по родам; решает первое совпадение.
		private static readonly string[][] Kinds =
		{
			new[] { "XP", "THUND", "FLAM" },
			new[] { "PIST", "SHOT", "SHT", "PUNCH", "SAW", "LAUNC" },
			new[] { "PLASM", "BFG", "TELE", "UP", "POW", "SWT", "ITM" },
			new[] { "DOR", "PST", "STOP", "HOOF", "METAL", "WLK", "SLOP" },
			new[] { "DTH", "DIE" },
			new[] { "PAIN" },
		};

		public static DmiSample Generate(string name, uint seed)
		{
			string n = (name ?? "").ToUpperInvariant();
			if (n.StartsWith("DS", StringComparison.Ordinal)) n = n.Substring(2);
			var r = new AiArt.Rand(AiArt.Hash(n, seed));
			int kind = Kinds.Length;
			for (int k = 0; k < Kinds.Length && kind == Kinds.Length; k++)
				foreach (var part in Kinds[k])
					if (n.Contains(part)) { kind = k; break; }
			// Голос имени: 0.8..1.25 от основной высоты рода.
			double pitch = 0.8 + r.Below(46) / 100.0;
			switch (kind)
			{
			case 0: return Synth(n.Contains("THUND") ? 1.6 : 0.9, 90 * pitch, 40, 1.0, 0, 3.5, ref r);
			case 1: return Synth(0.3, 160 * pitch, 80, 0.8, 0, 9, ref r);
			case 2: return Synth(0.35, 400 * pitch, 1400 * pitch, 0.05, 0.02, 4, ref r);
			case 3: return Synth(0.25, 70 * pitch, 50, 0.5, 0, 8, ref r);
			case 4: return Synth(0.9, 380 * pitch, 110, 0.25, 0.06, 2.5, ref r);
			case 5: return Synth(0.35, 480 * pitch, 300 * pitch, 0.2, 0.08, 5, ref r);
			default: return Synth(0.45, 220 * pitch, 150 * pitch, 0.3, 0.05, 4, ref r);
			}
		}

		// Тон от fromHz к toHz (прямоугольник, смягченный синусом) с долей шума noise, дрожанием
		// vibrato (доля высоты) и спадом exp(-t * decay), t — доля длины.
		private static DmiSample Synth(double seconds, double fromHz, double toHz, double noise, double vibrato, double decay, ref AiArt.Rand r)
		{
			var sample = new DmiSample();
			sample.Rate = Instruments.Rate;
			int length = (int)(seconds * Instruments.Rate);
			sample.Data = new sbyte[length];
			double phase = 0, hiss = 0;
			// Шум сглаживается однополюсным фильтром: чем ниже тон, тем глуше шум.
			double smooth = Math.Min(0.9, fromHz / 1000.0 + 0.05);
			for (int i = 0; i < length; i++)
			{
				double t = (double)i / length;
				double hz = fromHz + (toHz - fromHz) * t;
				hz *= 1 + vibrato * Math.Sin(i * 2 * Math.PI * 7 / Instruments.Rate);
				phase = (phase + hz / Instruments.Rate) % 1.0;
				double s = Math.Sin(phase * 2 * Math.PI);
				double tone = Math.Max(-0.7, Math.Min(0.7, s * 1.6));
				double white = ((r.Next() >> 16) & 0xFFFF) / 32768.0 - 1.0;
				hiss += (white - hiss) * smooth;
				double env = Math.Min(1.0, i / (Instruments.Rate * 0.005)) * Math.Exp(-t * decay);
				double value = (tone * (1 - noise) + hiss * noise * 1.8) * env * 110;
				sample.Data[i] = (sbyte)Math.Max(-127, Math.Min(127, value));
			}
			return sample;
		}
	}
}
