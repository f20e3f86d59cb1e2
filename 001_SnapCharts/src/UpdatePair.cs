/*
 * Pairs a time with a field update. Clone copies the time and, when Fields is set, merges it into
 * a fresh FieldUpdate instead of sharing the reference.
 */
using VeldeNia.Common;

public struct UpdatePair
{
    public float Time;
    public FieldUpdate Fields;
    public bool IsValid { get { return Fields != null; } }

    public UpdatePair Clone()
    {
        UpdatePair ret;
        ret = default( UpdatePair );
        ret.Time = this.Time;
        if( !this.IsValid )
            return ret;
        ret.Fields = FieldUpdate.Get() ;
        ret.Fields.MergeFromPast( this.Fields );
        return ret;
    }
}
