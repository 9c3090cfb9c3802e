/*
 * Extension helpers for lists of MathBlock and for definition sequences. Eval copies the text of
 * blocks before the start index unchanged, then evaluates each later block in order, passing each
 * block's resulting environment into the next. It lays each re-evaluated block out directly after
 * its predecessor and keeps a running sum that a summing definition opens and more-indented blocks
 * feed. GetCode renders definitions as a titled text listing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Calca {

	public static class MathBlockEx
	{
		public static MathBlock GetBlock(this List<MathBlock> blocks, int blockIndex, out MathBlock prev, out MathBlock next)
		{
			// prev and next are null at the list ends.
			prev = blockIndex - 1 >= 0 ? blocks[blockIndex - 1] : null;
			next = blockIndex + 1 < blocks.Count ? blocks[blockIndex + 1] : null;
			return blocks[blockIndex];
		}
		
		public static string Eval(
			this List<MathBlock> blocks, int startLineIndex, 
			ref EvalEnvironment env,
			Searcher searcher,
			int numberPrecision, MathUIMode uiMode)
		{
			var result = new StringBuilder();

			var format = new ExpressionFormat(CultureInfo.InvariantCulture, numberPrecision);

			//
			// Skip beginning
			//
			for (var i = 0; i < startLineIndex; i++) {
				result.Append(blocks[i].Text);
			}
						
			//
			// We start off just like a program
			//
			string sumName = null;
			int sumIndent = 0;
			Expression sumValue = null;
			for (var i = startLineIndex; i < blocks.Count; i++) {
				MathBlock prev, next;
				var block = GetBlock(blocks, i, out prev, out next);
				if (i > startLineIndex) {
					// Chains offsets, for example a predecessor at 10 with length 5 puts this
					// block at 15.
					blocks[i].Location = blocks[i - 1].Location + blocks[i - 1].Length;
				}
				
				block.Eval(env, prev, next, ref format, searcher, uiMode);
				result.Append(blocks[i].Text);
				
				// Written back through ref so the caller ends with the last block's environment.
				env = blocks[i].Environment;

				var isSummingOk = false;


				if (block.SummingDefinition != null) {
					sumName = block.SummingDefinition.Name;
					sumIndent = block.Indent;
					sumValue = ValueExpression.Zero;
					isSummingOk = true;
				}
				else if (sumName != null) {
					if (block.Indent > sumIndent) {
						foreach (var def in block.Definitions) {
							// Definitions that use the sum variable are skipped so the sum never
							// contains itself.
							if (!def.Value.UsesVariable(sumName)) {
								isSummingOk = true;
								sumValue = sumValue + new VariableExpression (def.Name);
							}
						}
					}
					else {
						isSummingOk = false;
					}
				}

				if (sumName != null) {
					if (isSummingOk)	{
						// Re-added after each contributing block so later blocks see the running
						// total.
						env.AddDefinition(sumName, sumValue);
					}
					else if (!Praeclarum.StringHelper.IsBlank(blocks[i].Text)) {
						sumName = null;
						sumIndent = 0;
						sumValue = null;
					}
				}
			}
			
			return result.ToString();
		}
		
		public static string GetCode(this IEnumerable<Definition> defs, string title, string comment, CultureInfo culture)
		{
			var result = new StringBuilder ();

			var format = new ExpressionFormat (culture, 6);

			result.AppendLine ("# " + title);
			result.AppendLine ();
			result.AppendLine (comment);
			result.AppendLine ();
			result.AppendLine ();
			result.AppendLine ("@" + culture.Name);
			result.AppendLine ();

			// One "name = code" line per definition, formatted to six digits in the given culture.
			foreach (var d in defs) {
				result.AppendFormat("{0} = {1}", d.Name, d.Value.ToCode (format));
				result.AppendLine ();
			}

			return result.ToString();
		}
	}
}
