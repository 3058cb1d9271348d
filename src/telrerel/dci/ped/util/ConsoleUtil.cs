/*
 * Resolves dotted index paths through a tree of console nodes, and prints or walks that tree. A
 * path such as ".2.1" names a node by its 1-based position among each level's loaded children. The
 * labels that printPAMModuleTree prints use the same form. findIConsoleNode and sendCommand
 * consume one segment per recursive call, and a malformed path or missing child ends in a logged
 * error and false.
 */
using System;
using vs.com.galretro.pam.util;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util {
	public class ConsoleUtil {
		/// <summary>
		/// Returns the node itself, or the boolean false when the path cannot be resolved. Trace
		/// ".2.1": the dot at 2 splits off "2", the second loaded child is taken, and ".1" recurses
		/// to that child's first child.
		/// </summary>
		public static Object findIConsoleNode(IConsoleNode icn, String sIndexPath) {
			if (String.IsNullOrEmpty(sIndexPath) || sIndexPath == ".") return icn;

			try {
				// Searching from position 1 skips the leading dot, so i marks where the next
				// segment starts.
				int i = sIndexPath.IndexOf('.', 1);
				if (i != -1) {
					int iTask_id = int.Parse(sIndexPath.Substring(1, i - 1));
					sIndexPath = sIndexPath.Substring(i, sIndexPath.Length - i);
					IConsoleNode icnTask_id = null;
					// The countdown reaches 0 on the requested child, and an index of 0 or below
					// never reaches it.
					foreach (IConsoleNode value in icn.LoadedChildren)
						if (--iTask_id == 0) { icnTask_id = value; break; }
					// A missing child is passed on as null when more segments follow, and the next
					// call then fails on LoadedChildren and returns false.
					return findIConsoleNode(icnTask_id, sIndexPath);
				} else {
					int iTask_id = int.Parse(sIndexPath.Substring(1));
					IConsoleNode icnTask_id = null;
					foreach (IConsoleNode value in icn.LoadedChildren)
						if (--iTask_id == 0) { icnTask_id = value; break; }
					// An index past the loaded children (or 0) finds no node: the path is invalid.
					if (icnTask_id == null) return false;
					return findIConsoleNode(icnTask_id, null);
				}
			} catch (FormatException) {
				Console.WriteLine("Core-Common\\findIConsoleNode(): ERR: sIndexPath is invalid: value = {0}", sIndexPath);
				return false;
			} catch (NullReferenceException) {
				Console.WriteLine("Core-Common\\findIConsoleNode(): ERR: sIndexPath is invalid: value = {0}", sIndexPath);
				return false;
			}
		}

		/// <summary>
		/// Walks the path as findIConsoleNode does, then runs asInput on the reached node's console
		/// and returns execute's result, or false for a bad path.
		/// </summary>
		public static bool sendCommand(IConsoleNode icn, String sIndexPath, String[] asInput) {
			if (String.IsNullOrEmpty(sIndexPath) || sIndexPath == ".") {
				PAMConsoleCommand pamcc = null;
				return icn.IPAMConsole.execute(asInput, out pamcc);
			} else {
				try {
					int i = sIndexPath.IndexOf('.', 1);
					if (i != -1) {
						int iTask_id = int.Parse(sIndexPath.Substring(1, i - 1));
						sIndexPath = sIndexPath.Substring(i, sIndexPath.Length - i);
						IConsoleNode icnTask_id = null;
						foreach (IConsoleNode value in icn.LoadedChildren)
							if (--iTask_id == 0) { icnTask_id = value; break; }
						return sendCommand(icnTask_id, sIndexPath, asInput);
					} else {
						int iTask_id = int.Parse(sIndexPath.Substring(1));
						IConsoleNode icnTask_id = null;
						foreach (IConsoleNode value in icn.LoadedChildren)
							if (--iTask_id == 0) { icnTask_id = value; break; }
						// If no child matched, the null node throws on IPAMConsole in the next
						// call, and this catch handles it because that branch has no try.
						return sendCommand(icnTask_id, null, asInput);
					}
				} catch (FormatException) {
					Console.WriteLine("Core-Common\\sendCommand(): ERR: sIndexPath is invalid: value = {0}", sIndexPath);
					return false;
				} catch (NullReferenceException) {
					Console.WriteLine("Core-Common\\sendCommand(): ERR: sIndexPath is invalid: value = {0}", sIndexPath);
					return false;
				}
			}
		}

		public static void printPAMModuleTree(IConsoleNode icn, String sIndent, bool IsLastNode, String sIndexBase, bool IsVerbose=false) {
			Console.Write(sIndent);
			String sNextIndent = sIndent;
			// The last child gets "\\-" and blank padding, while the others get "|-" and a bar
			// that continues down to later siblings.
			if (IsLastNode) { Console.Write("\\-"); sNextIndent += "  "; } else { Console.Write("|-"); sNextIndent += "| "; }
			int iChildrenCount = icn.LoadedChildrenCount;
			Console.WriteLine("{0} task-id={1}, type-id={2}, children_num = {3}", sIndexBase, icn.ShortID, icn.ID, iChildrenCount);
			if (IsVerbose) {
				foreach (DDSConfiguration.DCIModule module in icn.ConfigedChildren)
					Console.WriteLine("{0}  {1},{2},{3}", sIndent, module.AssemblyName, module.Arguments, module.CodeBase);
			}
			// The root "." gives children ".1" and ".2", and a child ".2" gives ".2.1", matching
			// the path syntax.
			if (sIndexBase != ".") sIndexBase += ".";
			int i = 0;
			foreach (IConsoleNode icnChild in icn.LoadedChildren)
				printPAMModuleTree(icnChild, sNextIndent, (++i) == iChildrenCount, sIndexBase + i, IsVerbose);
		}

		/// <summary>
		/// Visits parents before their children, passing each node's ShortID and its depth,
		/// starting at Indent, to actsiAddEach when that action is not null.
		/// </summary>
		public static void visitPAMModuleTree(IConsoleNode icn, int Indent, bool IsLastNode, String sIndexBase, System.Action<String, int> actsiAddEach) {
			int iNextIndent = Indent + 1;
			int iChildrenCount = icn.LoadedChildrenCount;
			if (actsiAddEach != null) actsiAddEach(icn.ShortID, Indent);
			if (sIndexBase != ".") sIndexBase += ".";
			int i = 0;
			foreach (IConsoleNode icnChild in icn.LoadedChildren)
				visitPAMModuleTree(icnChild, iNextIndent, (++i) == iChildrenCount, sIndexBase + i, actsiAddEach);
		}
	}
}
