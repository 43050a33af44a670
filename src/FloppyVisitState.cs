/*
 * Counts successful exchanges for each shop key. Enter returns the same Visit for a repeated key,
 * so counts last across re-entries, and each Visit allows Limit successes.
 */
using System.Collections.Generic;

namespace Horse.Floppy
{
	internal sealed class FloppyVisitState
	{
		internal const int Limit = 3;
		readonly Dictionary<string, Visit> visits = new();
		internal string Key { get; private set; }
		internal Visit Current { get; private set; }
		/// <summary>
		/// True only for the current key on an active station that is powered, busy, or already
		/// spent.
		/// </summary>
		internal bool CanKeep(string key, bool active, bool powered, bool busy) => Key == key && Current != null && active && (powered || busy || Current.IsExhausted);

		internal Visit Enter(string key)
		{
			Key = key;
			if (!visits.TryGetValue(key, out var visit)) visits.Add(key, visit = new Visit());
			Current = visit;
			return visit;
		}

		internal sealed class Visit
		{
			internal int Used { get; private set; }
			internal int Remaining => Limit - Used;
			internal bool IsExhausted => Used >= Limit;
			internal void RecordSuccess()
			{
				if (IsExhausted) throw new System.InvalidOperationException("Floppy visit has no exchanges remaining.");
				Used++;
			}
		}
	}
}
