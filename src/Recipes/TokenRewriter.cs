/*
 * Gives each segment that has several candidate marks a single override mark, chosen from its
 * neighbours. Rewrite walks the chain left to right with a TokenCursor. RunRules, ScopeHasMatch
 * and CollectMatches read OverrideMark before Marks, so a choice made for an earlier segment
 * shapes the checks for later ones. Each Require call queues a rule, and the next MatchBackward or
 * MatchForward call consumes and clears it whether it passes or fails.
 */
using System.Linq;

namespace Recipes
{
	/// <summary>
	/// Класс уточняет типы неоднозначных сегментов по их окружению в цепочке
	/// </summary>
	internal class TokenRewriter
	{
		/// <summary>
		/// Проверяет неоднозначные сегменты и назначает каждому из них тип по соседним сегментам
		/// </summary>
		/// <param name="chain">Цепочка сегментов для проверки и корректировки</param>
		public void Rewrite(CitationChain chain)
		{
			var cursor = new TokenCursor(chain.Segments); // Initialize the cursor with the segments of the chain

			while (cursor.IsInBounds()) // Loop through the segments in the list
			{
				var current = cursor.Peek(0); // Get the current segment

				var name = current.Text; // Get the text of the current segment

				if (!current.IsAmbiguous) // If the segment is not ambiguous
				{
					cursor.Position += 1;
					continue; // Skip it
				}

				// One of two fixed words becomes Time only when the segment's Position is 0, and
				// Plain anywhere else.
				if(name == ResourceStrings.Lookup(4216) || name == ResourceStrings.Lookup(24314))
				{
					if(current.Position == 0)
					{
						current.SetOverrideMark(InstructionField.Time);
					}
					else {
						current.SetOverrideMark(InstructionField.Plain);
					}
				}
				else if (current.HasExactMarks(InstructionField.Weight, InstructionField.Image))
                {
					var what = InstructionField.Image;
					var foun = false;
					// If the form's tag list contains any Length segment in the chain, the segment
					// stays Image.
					var following = cursor.CollectMatches(InstructionField.Length, SyncStatus2.Conflict, ignoreStops: true);

					var defaults = EntryIndex.Instance.FindForm(current.Text);
					if (defaults != null)
					{
						foreach (var f in following)
						{
							if (defaults.Owner.Tags.Contains(f.Text))
							{
								what = InstructionField.Image;
								foun = true;
							}
						}
					}

					if (!foun)
					{
						// The forward search passes through Weight-marked segments and stops at
						// the fixed word; reaching an Image segment gives Weight. The backward
						// search skips that word instead, and a hit there also gives Weight.
						if (cursor.ScopeHasMatch(InstructionField.Image, SyncStatus2.Idle, new() { InstructionField.Weight }, new() { ResourceStrings.Lookup(24292) }))
						{
							what = InstructionField.Weight;
						}
						else if (cursor.ScopeHasMatch(InstructionField.Image, SyncStatus2.Syncing, new() { InstructionField.Weight }, null, new() { ResourceStrings.Lookup(24292) }))
						{
							what = InstructionField.Weight;
						}
						else
						{
							what = InstructionField.Image;
						}
					}				

					// When another Image segment lists every remaining Image segment as a sibling,
					// that segment is set to Weight and current gets no override here; otherwise
					// current takes the computed choice.
					var startNearToWhat = FindStartSegment(chain);
					if (startNearToWhat != null && current != startNearToWhat)
					{
						startNearToWhat.SetOverrideMark(InstructionField.Weight);
					}
					else
					{
						current.SetOverrideMark(what);
					}
				}
				else if (current.HasExactMarks(InstructionField.Length, InstructionField.Image) || current.HasExactMarks(InstructionField.Length, InstructionField.Weight, InstructionField.Image))
				{
					var foun = false;
					// Gathers every other Image segment: the later ones in order, then the earlier
					// ones nearest first. Any whose form tags include this text make it Length.
					var preceeding = cursor.CollectMatches(InstructionField.Image, SyncStatus2.Conflict, ignoreStops: true);
					foreach(var p in preceeding)
					{
						var defaults = EntryIndex.Instance.FindForm(p.Text);
						if (defaults != null)
						{
								if (defaults.Owner.Tags.Contains(current.Text))
								{								
                                    current.SetOverrideMark(InstructionField.Length);
                                foun = true;
								}
						}
					}

					if (!foun)
					{
						// Each queued rule is checked one step further away from the current
						// segment. Backward matching tests the last rule against the previous
						// segment. The result is Length if the previous segment is Image, the next
						// is a fixed word, the next three are word, Length and word, or the next
						// is Instruction; otherwise it is Image.
						if (cursor.RequireClasses(InstructionField.Image).MatchBackward())
						{
							current.SetOverrideMark(InstructionField.Length);
						}
						else if (cursor.RequireWords(ResourceStrings.Lookup(31253)).MatchForward())
						{
							current.SetOverrideMark(InstructionField.Length);
						}
						else if (cursor.RequireWords(ResourceStrings.Lookup(31248)).RequireClasses(InstructionField.Length).RequireWords(ResourceStrings.Lookup(31253)).MatchForward())
						{
							current.SetOverrideMark(InstructionField.Length);
						}
						else if (cursor.RequireClasses(InstructionField.Instruction).MatchForward())
						{
							current.SetOverrideMark(InstructionField.Length);
						}
						else
						{
							current.SetOverrideMark(InstructionField.Image);
						}
					}
				}
				else if (current.HasExactMarks(InstructionField.Weight, InstructionField.Instruction))
				{
					// Any other Image segment whose sibling list contains this text makes it
					// Weight; the first hit ends the search.
					var instrsAfter = cursor.CollectMatches(InstructionField.Image, SyncStatus2.Conflict, ignoreStops: true);
					var foun = false;
					foreach (var i in instrsAfter)
					{
						var defaults = EntryIndex.Instance.GetSiblings(i.Text);
						if (defaults.Contains(current.Text))
						{
							foun = true;
							break;
						}
					}

					if(foun)
					{
						current.SetOverrideMark(InstructionField.Weight);
					}
					else
					{
						current.SetOverrideMark(InstructionField.Instruction);
					}
				}
				else if (current.HasExactMarks(InstructionField.Temperature, InstructionField.Length, InstructionField.Image))
				{
					// A previous segment of Basic or Heat gives Temperature, a previous Image
					// gives Length, and anything else gives Image.
					if (cursor.RequireClasses(InstructionField.Basic, InstructionField.Heat).MatchBackward())
					{
						current.SetOverrideMark(InstructionField.Temperature);
					}
					else if (cursor.RequireClasses(InstructionField.Image).MatchBackward())
					{
						current.SetOverrideMark(InstructionField.Length);
					}
					else
					{
						current.SetOverrideMark(InstructionField.Image);
					}
				}
				else if (current.HasExactMarks(InstructionField.Weight, InstructionField.Length))
                {
					// The && short-circuits, so a forward rule is queued only after the backward
					// check passes; otherwise it would linger for the next Match call. Each branch
					// needs a particular previous segment plus a condition on the next one. All
					// other cases become Weight.
					if (cursor.RequireClasses(InstructionField.Basic, InstructionField.Heat).MatchBackward() && !cursor.RequireClasses(InstructionField.Length).MatchForward())
					{
						current.SetOverrideMark(InstructionField.Length);
					}
					else if (cursor.RequireWords(ResourceStrings.Lookup(120146)).MatchBackward() && cursor.RequireClasses(InstructionField.Instruction).MatchForward())
					{
						current.SetOverrideMark(InstructionField.Length);
					}
					else if (cursor.RequireWords(ResourceStrings.Lookup(120049)).MatchBackward() && !cursor.RequireClasses(InstructionField.Image).MatchForward())
					{
						current.SetOverrideMark(InstructionField.Length);
					}
					else
					{
						current.SetOverrideMark(InstructionField.Weight);
					}
				}



				cursor.Position += 1; // Increment the list index
			}
		}

		/// <summary>
		/// Scans Image segments in chain order and returns the first whose siblings contain every
		/// other one's text. A chain with fewer than two Image segments yields null. Example: with
		/// A, B and C, where A's siblings are {B, C}, A is returned.
		/// </summary>
		CitationSegment FindStartSegment(CitationChain chain) //finds the Image segment whose siblings include all other Image segments
		{
			var basic = chain.Segments.Where(x => x.HasMark(InstructionField.Image));

			foreach (var b in basic)
			{
				var needs = EntryIndex.Instance.GetSiblings(b.Text);
				var eq = basic.Where(x => x != b);

				var works = eq.Count() > 0;
				foreach (var c in eq)
				{
					if (!needs.Contains(c.Text))
					{
						works = false;
						break;
					}
				}

				if (works)
				{
					return b;
				}
			}

			return null;		
		}
	}
}
