// Stand-ins for Anti-Cheat Toolkit's obscured types (CodeStage.AntiCheat.ObscuredTypes): each holds its value
// as it is, beside a decoy copy (fakeValue) that a memory scanner would find; changing the decoy leaves the value,
// and reading a value whose decoy differs from it is cheating, which the running ObscuredCheatingDetector hears of.
using System;
using CodeStage.AntiCheat.Detectors;

namespace CodeStage.AntiCheat.ObscuredTypes
{
    [Serializable]
    public struct ObscuredInt : IEquatable<ObscuredInt>
    {
        /// <summary>
        /// This stub holds the value in the clear, whereas Anti-Cheat Toolkit keeps it encrypted
        /// under a crypto key and decrypts it on each read; the float, bool and string types below
        /// differ the same way.
        /// </summary>
        int hiddenValue;
        public int fakeValue;

        ObscuredInt(int value) { hiddenValue = value; fakeValue = value; }

        int Value { get { ObscuredCheatingDetector.Check(fakeValue != hiddenValue); return hiddenValue; } }

        public static implicit operator ObscuredInt(int value) { return new ObscuredInt(value); }
        public static implicit operator int(ObscuredInt value) { return value.Value; }
        public static ObscuredInt operator ++(ObscuredInt input) { return new ObscuredInt(input.Value + 1); }
        public static ObscuredInt operator --(ObscuredInt input) { return new ObscuredInt(input.Value - 1); }

        public override bool Equals(object obj) { return obj is ObscuredInt && Equals((ObscuredInt)obj); }
        public bool Equals(ObscuredInt obj) { return Value == obj.Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(); }
    }

    [Serializable]
    public struct ObscuredFloat : IEquatable<ObscuredFloat>
    {
        float hiddenValue;
        public float fakeValue;

        ObscuredFloat(float value) { hiddenValue = value; fakeValue = value; }

        /// <summary>
        /// Here any difference at all counts as cheating, while the toolkit's
        /// ObscuredCheatingDetector lets a float differ from its decoy by up to its float epsilon.
        /// </summary>
        float Value { get { ObscuredCheatingDetector.Check(!fakeValue.Equals(hiddenValue)); return hiddenValue; } }

        public static implicit operator ObscuredFloat(float value) { return new ObscuredFloat(value); }
        public static implicit operator float(ObscuredFloat value) { return value.Value; }

        public override bool Equals(object obj) { return obj is ObscuredFloat && Equals((ObscuredFloat)obj); }
        public bool Equals(ObscuredFloat obj) { return Value.Equals(obj.Value); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(); }
    }

    [Serializable]
    public struct ObscuredBool : IEquatable<ObscuredBool>
    {
        bool hiddenValue;
        public bool fakeValue;

        ObscuredBool(bool value) { hiddenValue = value; fakeValue = value; }

        bool Value { get { ObscuredCheatingDetector.Check(fakeValue != hiddenValue); return hiddenValue; } }

        public static implicit operator ObscuredBool(bool value) { return new ObscuredBool(value); }
        public static implicit operator bool(ObscuredBool value) { return value.Value; }

        public override bool Equals(object obj) { return obj is ObscuredBool && Equals((ObscuredBool)obj); }
        public bool Equals(ObscuredBool obj) { return Value == obj.Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(); }
    }

    [Serializable]
    public sealed class ObscuredString : IEquatable<ObscuredString>
    {
        readonly string hiddenValue;
        public string fakeValue;

        ObscuredString(string value) { hiddenValue = value; fakeValue = value; }

        string Value { get { ObscuredCheatingDetector.Check(fakeValue != hiddenValue); return hiddenValue; } }

        public static implicit operator ObscuredString(string value) { return value == null ? null : new ObscuredString(value); }
        public static implicit operator string(ObscuredString value) { return value == null ? null : value.Value; }

        public override bool Equals(object obj) { return Equals(obj as ObscuredString); }
        public bool Equals(ObscuredString obj) { return !ReferenceEquals(obj, null) && Value == obj.Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value; }
    }
}
