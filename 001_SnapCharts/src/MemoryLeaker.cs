/*
 * Grows or shrinks three collections of generated objects step by step, so memory use can be
 * raised or lowered on demand and reported through ToString.
 */
using System.Collections.Generic;
using System.Linq;

public class MemoryLeaker
{
    private class ObjA
    {
        public int a;
        public int b;
        public string c;
    }

    private class ObjB
    {
        public List<ObjA> l;
    }

    private int idx;
    
    private Dictionary<int, ObjB> d1 = new Dictionary<int, ObjB>();
    private Dictionary<string, ObjA> d2 = new Dictionary<string, ObjA>();
    private List<object> d3 = new List<object>();

    public void Update(int speed)
    {
        if (speed == 0) return;
        if (speed > 0)
        {
            // Each pass adds one key to d1 and d2 and two items to d3, moving idx forward by 51
            // (30 + 3 + 3 + 15), so keys never repeat; speed 2 from empty gives d1=2 d2=2 d3=4.
            for (int i = 0; i < speed; ++i)
            {
                d1[idx] = GenB(10);
                d2[idx.ToString()] = GenA();
                d3.Add(GenA());
                d3.Add(GenB(5));
            }
        }
        else
        {
            for (int i = 0; i < -speed; ++i)
            {
                // Each pass drops one entry per dictionary and two from the front of d3, skipping
                // any collection already empty.
                if (d1.Count > 0) d1.Remove(d1.Keys.First());
                if (d2.Count > 0) d2.Remove(d2.Keys.First());
                if (d3.Count > 0) d3.RemoveAt(0);
                if (d3.Count > 0) d3.RemoveAt(0);
            }
        }
    }

    public override string ToString()
    {
        return string.Format("d1={0} d2={1} d3={2} entries", d1.Count, d2.Count, d3.Count);
    }

    private ObjA GenA()
    {
        // Each call uses three indices in order: with idx at 0 it gives a=0, b=1, c="2" and leaves
        // idx at 3.
        return new ObjA {a = idx++, b = idx++, c = (idx++).ToString()};
    }

    private ObjB GenB(int childs)
    {
        var arr = new List<ObjA>();
        for (int i = 0; i < childs; ++i)
        {
            arr.Add(GenA());
        }
        return new ObjB {l = arr};
    }
}
