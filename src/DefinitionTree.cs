/*
 * Stores definitions by name in a binary search tree. Its order puts shorter names first and
 * compares equal-length names character by character. Add refuses a duplicate name, while the
 * indexer's setter replaces an existing entry, and the getter returns null for a missing name.
 * Nodes are never removed or rebalanced, so the tree's depth depends on insertion order.
 */
using System;

namespace Calca
{
	public class DefinitionTree
	{
		Node root;

		public void Add (string name, Definition value)
		{
			Add (name, value, false);
		}

		void Add(string name, Definition value, bool allowOverwrite)
		{
			if (root == null) {
				root = new Node {
					Name = name,
					Value = value
				};
			}
			else {
				root.Add(name, value, allowOverwrite);
			}
		}

		public bool TryGetValue(string name, out Definition def)
		{
			if (root == null) {
				def = null;
				return false;
			}
			return root.TryGetValue(name, out def);
		}

		public Definition this [string name] {
			get {
				Definition x;
				TryGetValue (name, out x);
				return x;
			}
			set {
				Add (name, value, true);
			}
		}

		class Node
		{
			public Node Left, Right;
			public string Name;
			public Definition Value;
			
			
			/// <summary>
			/// Orders by length before content. Against a node named m, the name kg returns 1 and
			/// goes right, while g returns -1 because g is below m. Two names are equal only when
			/// their lengths and every character match, so the order is case-sensitive and ignores
			/// culture. A null name throws when its Length is read.
			/// </summary>
			int Compare (string name)
			{
				var a = name;
				var an = a.Length;
				var b = Name;
				var bn = b.Length;
				if (an > bn) return 1;
				if (bn > an) return -1;
				
				for (int i = 0; i < an; i++) {
					var x = a [i] - b [i];
					if (x > 0) return 1;
					if (x < 0) return -1;
				}
				return 0;
			}
			
			/// <summary>
			/// Walks down to the matching node or to an empty child slot. On a match it overwrites
			/// only when allowed, and otherwise it throws with the key in the message.
			/// </summary>
			public void Add (string name, Definition value, bool allowOverwrite)
			{
				var c = Compare (name);
				if (c == 0) {
					if (allowOverwrite)
						Value = value;
					else
						throw new Exception ("Attempted to add already existing: " + name);
					return;
				}
				if (c < 0) {
					if (Left != null)
						Left.Add (name, value, allowOverwrite);
					else
						Left = new Node {
						Name = name,
						Value = value
					};
				} else {
					if (Right != null)
						Right.Add (name, value, allowOverwrite);
					else
						Right = new Node {
						Name = name,
						Value = value
					};
				}
			}
			
			/// <summary>
			/// Follows the same ordering as Add, and def is null whenever false is returned.
			/// </summary>
			public bool TryGetValue (string name, out Definition def)
			{
				var c = Compare (name);
				if (c == 0) {
					def = Value;
					return true;
				}
				if (c < 0) {
					if (Left != null)
						return Left.TryGetValue (name, out def);
					def = null;
					return false;
				}
				if (Right != null)
					return Right.TryGetValue (name, out def);
				def = null;
				return false;
			}
			
			public override string ToString ()
			{
				return string.Format ("{0} ({1}, {2})", Name, Left != null ? Left.Name : "null", Right != null ? Right.Name : "null");
			}
		}
	}
}
