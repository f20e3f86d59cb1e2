/*
 * Wraps a Pcg generator, turns one to thirteen integer seeds (or up to five values via
 * GetHashCode) into its state and sequence, and forwards draws to it. The one- to four-argument
 * Seed overloads feed the generator directly. Larger ones fold groups of seeds through XXHash and
 * call a smaller overload. DeriveRng, DeriveRandom and GetInsideCircle also take their values from
 * the same generator.
 */
using System;
using UnityEngine;

namespace VeldeNia.Common {

	// a complete model of a RNG, exposing most PCG functionality in a friendly way
	public struct Rng {
		/// <summary>
		/// The only state: every draw goes through it, and Clone copies it through pcg.Clone.
		/// </summary>
		private Pcg pcg;

		#region seed hashing
		/// <summary>
		/// Each Create overload builds a fresh Rng and seeds it with the same arguments, so
		/// Create(a, b) matches calling Seed(a, b) on a new value.
		/// </summary>
		public static Rng Create(int aseed) {
			Rng rng = new Rng();
			rng.Seed(aseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed);
			return rng;
		}
		
		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed, hseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed, hseed, iseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed, hseed, iseed, jseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed, int kseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed, hseed, iseed, jseed, kseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed, int kseed, int lseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed, hseed, iseed, jseed, kseed, lseed);
			return rng;
		}

		public static Rng Create(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed, int kseed, int lseed, int mseed) {
			Rng rng = new Rng();
			rng.Seed(aseed, bseed, cseed, dseed, eseed, fseed, gseed, hseed, iseed, jseed, kseed, lseed, mseed);
			return rng;
		}

		/// <summary>
		/// Generic overloads seed from each argument's GetHashCode, so a null reference argument
		/// throws, and the result repeats only as well as that type's hash code does.
		/// </summary>
		public static Rng Create<T>(T aseed) {
			Rng rng = new Rng();
			rng.Seed(aseed.GetHashCode());
			return rng;
		}

		public static Rng Create<T, T2>(T aseed, T2 bseed) {
			Rng rng = new Rng();
			rng.Seed(aseed.GetHashCode(), bseed.GetHashCode());
			return rng;
		}

		public static Rng Create<T, T2, T3>(T aseed, T2 bseed, T3 cseed) {
			Rng rng = new Rng();
			rng.Seed(aseed.GetHashCode(), bseed.GetHashCode(), cseed.GetHashCode());
			return rng;
		}

		public static Rng Create<T, T2, T3, T4>(T aseed, T2 bseed, T3 cseed, T4 dseed) {
			Rng rng = new Rng();
			rng.Seed(aseed.GetHashCode(), bseed.GetHashCode(), cseed.GetHashCode(), dseed.GetHashCode());
			return rng;
		}

		public static Rng Create<T, T2, T3, T4, T5>(T aseed, T2 bseed, T3 cseed, T4 dseed, T5 eseed) {
			Rng rng = new Rng();
			rng.Seed(aseed.GetHashCode(), bseed.GetHashCode(), cseed.GetHashCode(), dseed.GetHashCode(), eseed.GetHashCode());
			return rng;
		}
		#endregion

		#region seeding
		public void Seed(int aseed) {
			// The int is widened to 64 bits and also copied into the upper half: 1 gives
			// 0x0000000100000001, while a negative seed sign-extends, so -1 gives all ones.
			var x = (ulong)aseed | ((ulong)aseed << 32);
			// The same value XORed with a fixed constant serves as the sequence, so state and
			// sequence differ.
			pcg.Seed(x, x ^ 15726070495360670683ul);
		}

		public void Seed(int aseed, int bseed) {
			// aseed is the hash seed and bseed the hashed value, so the two arguments play
			// different roles.
			var hash = new XXHash(aseed).GetHash(bseed);
			var state = hash ^ 15726070495360670683ul;
			// The sequence is the hash shifted left five bits and XORed with a second fixed
			// constant.
			var seq = ((ulong)hash << 5) ^ 9600629759793949339ul;
			pcg.Seed(state, seq);
		}

		public void Seed(int aseed, int bseed, int cseed) {
			var hash = new XXHash(aseed).GetHash(bseed);
			// Because ^ binds tighter than |, cseed shifted by 29 is XORed with the constant first
			// and that result is ORed onto the hash; the sequence does the same with a 15-bit
			// shift.
			var state = hash | ((ulong)cseed << 29) ^ 15726070495360670683ul;
			var seq = hash | ((ulong)cseed << 15) ^ 9600629759793949339ul;
			pcg.Seed(state, seq);
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed) {
			// bseed, cseed, dseed and a trailing zero form the four hashed values.
			var hash = new XXHash(aseed).GetHash(bseed, cseed, dseed, 0);
			var state = hash ^ 15726070495360670683ul;
			var seq = ((ulong)hash << 5) ^ 9600629759793949339ul;
			pcg.Seed(state, seq);
		}
		
		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed) {
			// Five seeds hash to one value, and its low 32 bits go through the one-argument
			// overload.
			Seed((int)new XXHash(aseed).GetHash(bseed, cseed, dseed, eseed));
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed) {
			// From six seeds on, the seeds are folded into four ints: pairs hash as (seed, value),
			// and the remaining seeds pass through before the four-argument overload mixes them;
			// for example, eight seeds become hashes of (a,b), (c,d), (e,f) and (g,h).
			Seed((int)new XXHash(aseed).GetHash(bseed), (int)new XXHash(cseed).GetHash(dseed), eseed, fseed);
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed) {
			Seed((int)new XXHash(aseed).GetHash(bseed), (int)new XXHash(cseed).GetHash(dseed), (int)new XXHash(eseed).GetHash(fseed), gseed);
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed) {
			Seed((int)new XXHash(aseed).GetHash(bseed), (int)new XXHash(cseed).GetHash(dseed), (int)new XXHash(eseed).GetHash(fseed), (int)new XXHash(gseed).GetHash(hseed));
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed) {			
			// From nine seeds on, the first five form one group, with aseed seeding a hash of
			// bseed through eseed.
			Seed((int)new XXHash(aseed).GetHash(bseed, cseed, dseed, eseed), (int)new XXHash(fseed).GetHash(gseed), hseed, iseed);
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed) {
			Seed((int)new XXHash(aseed).GetHash(bseed, cseed, dseed, eseed), (int)new XXHash(fseed).GetHash(gseed), (int)new XXHash(hseed).GetHash(iseed), jseed);
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed, int kseed) {
			Seed((int)new XXHash(aseed).GetHash(bseed, cseed, dseed, eseed), (int)new XXHash(fseed).GetHash(gseed), (int)new XXHash(hseed).GetHash(iseed), (int)new XXHash(jseed).GetHash(kseed));
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed, int kseed, int lseed) {
			// Twelve and thirteen seeds fold into two five-seed groups, leaving kseed and lseed,
			// or a hashed pair and mseed, for the last two slots.
			Seed((int)new XXHash(aseed).GetHash(bseed, cseed, dseed, eseed), (int)new XXHash(fseed).GetHash(gseed, hseed, iseed, jseed), kseed, lseed);
		}

		public void Seed(int aseed, int bseed, int cseed, int dseed, int eseed, int fseed, int gseed, int hseed, int iseed, int jseed, int kseed, int lseed, int mseed) {
			Seed((int)new XXHash(aseed).GetHash(bseed, cseed, dseed, eseed), (int)new XXHash(fseed).GetHash(gseed, hseed, iseed, jseed), (int)new XXHash(kseed).GetHash(lseed), mseed);
		}
		#endregion

		public uint GetNextUint() {
			return pcg.GetNextUint();
		}

		// outputs a random number within the range (Min..exclusiveBound)
		public uint GetNext(uint exclusiveBound) {
			return pcg.GetNext(exclusiveBound);
		}

		// outputs a random number within the range (Min..exclusiveBound)
		public int GetNext(int exclusiveBound) {
			return pcg.GetNext(exclusiveBound);
		}

		public int GetNext(int minimum, int exclusiveBound) {
			return pcg.GetNext(minimum, exclusiveBound);
		}

		// uniform distribution from 0 to 1
		public float GetNextFloat() {
			return pcg.GetNextFloat();
		}

		public float GetNextFloat(float min, float max) {
			return pcg.GetNextFloat(min, max);
		}

		public bool GetNextBool() {
			// True when the float draw is below 0.5.
			return pcg.GetNextFloat() < 0.5f;
		}

		public Vector2 GetInsideCircle(float radius = 1.0f) {
			var angle = (Mathf.PI * 2) * pcg.GetNextFloat();
			// Two draws sum to a triangular value on 0..2 that peaks at 1. Folding values above 1
			// back as 2 - p gives a radius in 0..1 whose density grows with r, spreading points
			// evenly over the disk. For example, draws 0.7 and 0.6 give p = 1.3 and a radius
			// factor of 0.7.
			var p = pcg.GetNextFloat() + pcg.GetNextFloat();
			
			var tri = p > 1.0f ? 2.0f - p : p;
			return new Vector2(tri * Mathf.Cos(angle) * radius, tri * Mathf.Sin(angle) * radius);
		}

		// derives a new Rng from the previous rng
		public Rng DeriveRng() {
			Rng nextRng = new Rng();
			// Four draws from this generator become the four seeds of the child.
			nextRng.Seed(pcg.GetNext(int.MaxValue), pcg.GetNext(int.MaxValue), pcg.GetNext(int.MaxValue), pcg.GetNext(int.MaxValue));
			return nextRng;
		}

		// shim to make Rng in to System.Random - good for typed containers
		public System.Random DeriveRandom() {
			// One draw seeds System.Random, which then keeps its own separate state.
			System.Random nextRngRandom = new System.Random(pcg.GetNext(int.MaxValue));
			return nextRngRandom;
		}

		// produces a byte for byte identical copy of the current Rng
		public Rng Clone() {
			return new Rng { pcg = this.pcg.Clone() };
		}

		public override string ToString() {			
			return "Rng:" + this.pcg.ToString();
		}
	}

}
