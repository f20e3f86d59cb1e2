/*
 * Computes an edit script that turns a subject list into an ideal list using a Damerau–Levenshtein
 * cost table. Evaluate handles empty inputs directly. Otherwise PopulateDists fills one Node per
 * subject/ideal pair with substitute, insert, delete and transpose costs. WalkResults then walks
 * back from the last cell, following each cell's cheapest choice and emitting DLChange entries.
 * The table and the element lookup are instance fields, so an instance serves one Evaluate call at
 * a time.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;

public enum DLChangeType
{
	None,
	Add,
	Remove,
	Substitute,
	Transpose,
}

/// <summary>
/// Index is a subject position for Remove, Substitute and Transpose, and an ideal position for Add.
/// </summary>
public struct DLChange<T>
{
	public DLChangeType Type;
	public int Index;
	public T Element;

	public DLChange(DLChangeType type, int index, T element)
	{
		Type = type;
		Index = index;
		Element = element;
	}

	public override string ToString()
	{
		return $"{Type} {Element}@{Index}";
	}
}

// https://en.wikipedia.org/wiki/Damerau–Levenshtein_distance
public class DamerauLevenshteinDistance<T> where T : IEquatable<T>
{
	/// <summary>
	/// One table cell that keeps all four candidate costs so the walk can tell which one won.
	/// </summary>
	struct Node
	{
		public int Cost
		{
			get { return UnityEngine.Mathf.Min(SubCost, InsertCost, DeleteCost, TransposeCost); }
		}

		public DLChangeType Type
		{
			// Ties go to Transpose, then Add, then Remove, and only then to a match or
			// substitution.
			get
			{
				return
					TransposeCost == Cost ? DLChangeType.Transpose :
					InsertCost == Cost ? DLChangeType.Add :
					DeleteCost == Cost ? DLChangeType.Remove :
					IsEqual ? DLChangeType.None :
					DLChangeType.Substitute;
			}
		}

		public bool IsEqual;
		public int SubCost, InsertCost, DeleteCost, TransposeCost;
		/// <summary>
		/// 1-based subject and ideal positions of the earlier cell of a transposed pair, read by
		/// WalkResults.
		/// </summary>
		public int TransposeSubject, TransposeIdeal;

		public override string ToString()
		{
			return $"({(IsEqual ? "e" : "s")}{SubCost} i{InsertCost} d{DeleteCost} t{TransposeCost} = {Cost} {Type})";
		}
	}

	/// <summary>
	/// Sum of both lengths, returned for positions before the table's edge so transposes reaching
	/// there are too costly to win.
	/// </summary>
	int maxDist;
	Node[,] dists;
	/// <summary>
	/// Maps each element to the 1-based subject position where it last appeared among the rows
	/// already filled.
	/// </summary>
	Dictionary<T, int> previousElementInSubject = new Dictionary<T, int>();

	public void Evaluate(
		IList<T> ideal, IList<T> subject,
		List<DLChange<T>> subjectChanges)
	{
		subjectChanges.Clear();
		if (ideal.Count == 0)
		{
			// An empty ideal needs only removals, and an empty subject needs only additions.
			for (int i = 0; i < subject.Count; i++)
				subjectChanges.Add(new DLChange<T>(DLChangeType.Remove, i, subject[i]));
			return;
		}
		if (subject.Count == 0)
		{
			for (int i = 0; i < ideal.Count; i++)
				subjectChanges.Add(new DLChange<T>(DLChangeType.Add, i, ideal[i]));
			return;
		}

		PopulateDists(ideal, subject);
		WalkResults(ideal, subject, subjectChanges);
	}

	/// <summary>
	/// col is the 1-based subject position and row the 1-based ideal position; -1 gives maxDist and
	/// 0 gives the cost of building from empty, e.g. GetDist(0,3) is 3.
	/// </summary>
	int GetDist(int col, int row)
	{
		return
			col == -1 || row == -1 ? maxDist :
			col == 0 ? row : row == 0 ? col :
			dists[col - 1, row - 1].Cost;
	}

	void SetDist(int col, int row, Node newDist)
	{
		dists[col - 1, row - 1] = newDist;
	}

	void PopulateDists(IList<T> ideal, IList<T> subject)
	{
		previousElementInSubject.Clear();
		// Rows are subject elements and columns are ideal elements; the empty prefixes are left to
		// GetDist.
		dists = new Node[subject.Count, ideal.Count];
		maxDist = ideal.Count + subject.Count;

		for (int subjectIt = 1; subjectIt <= subject.Count; subjectIt++)
		{
			// Changed since last match?
			var lastChangePos = 0;
			// Element we're evaluating
			var subjectElement = subject[subjectIt - 1];

			for (int idealIt = 1; idealIt <= ideal.Count; idealIt++)
			{
				// Reference element
				var idealElement = ideal[idealIt - 1];
				// Element index in reference
				var prev = previousElementInSubject.GetDefault(idealElement);
				// Last substitution
				var cost = idealElement.Equals(subjectElement) ? 0 : 1;

				// Find last transpose
				var transposeCost = GetDist(prev - 1, lastChangePos - 1)
				                    + (subjectIt - prev - 1) + (idealIt - lastChangePos - 1) + 1;

				// The transpose price is the cell before the earlier matching pair, plus one per
				// skipped element on each side, plus one for the swap; when prev or lastChangePos
				// is 0, the lookup hits the -1 edge and becomes too large to win.
				var lev = new Node()
				{
					IsEqual = cost == 0,
					SubCost = GetDist(subjectIt - 1, idealIt - 1) + cost,
					InsertCost = GetDist(subjectIt, idealIt - 1) + 1,
					DeleteCost = GetDist(subjectIt - 1, idealIt) + 1,
					TransposeCost = transposeCost,
					TransposeSubject = prev,
					TransposeIdeal = lastChangePos
				};

				SetDist(subjectIt, idealIt, lev);

				// Update last change position
				if (cost == 0)
					lastChangePos = idealIt;
			}

			// Update last element index
			previousElementInSubject[subjectElement] = subjectIt;
		}
	}

	/// <summary>
	/// Moves with 0-based indices from the last cell toward (0,0), emitting one change per visited
	/// cell from the end of the lists backwards.
	/// </summary>
	void WalkResults(IList<T> ideal, IList<T> subject, List<DLChange<T>> subjectChanges)
	{
		var subjectIt = subject.Count - 1;
		var idealIt = ideal.Count - 1;

		var wallHopType = DLChangeType.None;
		while (true)
		{
			var node = dists[subjectIt, idealIt];

			// Once an edge is crossed, the forced type overrides every remaining cell.
			var type = wallHopType == DLChangeType.None ? node.Type : wallHopType;
			switch (type)
			{
				case DLChangeType.Add:
					subjectChanges.Add(new DLChange<T>(type, idealIt, ideal[idealIt]));
					break;
				case DLChangeType.Remove:
					subjectChanges.Add(new DLChange<T>(type, subjectIt, subject[subjectIt]));
					break;
				case DLChangeType.Substitute:
					// A substitution records the subject position but the ideal element that
					// replaces it.
					subjectChanges.Add(new DLChange<T>(type, subjectIt, ideal[idealIt]));
					break;
				case DLChangeType.Transpose:
					// Jumps back to the first swapped cell, emitting the removes and adds between the
					// swapped pair; the default step below then moves past it.
					var fromSubject = node.TransposeSubject - 1;
					var fromIdeal = node.TransposeIdeal - 1;
					for (int i = idealIt - 1; i > fromIdeal; i--)
						subjectChanges.Add(new DLChange<T>(DLChangeType.Add, i, ideal[i]));
					subjectChanges.Add(new DLChange<T>(type, fromSubject, subject[subjectIt]));
					for (int i = subjectIt - 1; i > fromSubject; i--)
						subjectChanges.Add(new DLChange<T>(DLChangeType.Remove, i, subject[i]));
					subjectIt = fromSubject;
					idealIt = fromIdeal;
					break;
			}

			// The loop ends only after the change for cell (0,0) has been emitted.
			if (subjectIt == 0 && idealIt == 0)
				break;

			switch (type)
			{
				case DLChangeType.Add:
					idealIt--;
					break;
				case DLChangeType.Remove:
					subjectIt--;
					break;
				default:
					subjectIt--;
					idealIt--;
					break;
			}

			// Passing the first ideal column means the rest of the subject must be removed;
			// passing the first subject row means the rest of the ideal must be added.
			if (idealIt < 0)
			{
				idealIt = 0;
				wallHopType = DLChangeType.Remove;
			}

			if (subjectIt < 0)
			{
				subjectIt = 0;
				wallHopType = DLChangeType.Add;
			}
		}

		// Changes were gathered last to first, and this reverses them into list order.
		subjectChanges.ReverseNonAlloc();
	}
}
