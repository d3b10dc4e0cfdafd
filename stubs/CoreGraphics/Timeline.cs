/*
 * Stand-in for the engine's animation timeline (not the real engine): rows keyed by node and
 * property path, each driving its value from a block (start, duration, repeat, evaluator) on each
 * tick, set through DataBinding; a finished row is removed.
 */
namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	using System;
	using System.Collections.Generic;
	using Sony.RaldaVo.TextGen.CoreGraphics;
	using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;

	public class Timeline
	{
		#region Data

		private double referenceTick = 0;
		private List<Row> rows = new List<Row>();

		#endregion

		#region Properties

		public double ReferenceTick
		{
			get { return referenceTick; }
			set { referenceTick = value; }
		}

		#endregion

		#region Rows

		public Row FindRow(Node node, string property, bool unused)
		{
			foreach (Row row in rows)
			{
				if (row.Node == node && row.Property == property)
					return row;
			}

			return null;
		}

		public void RemoveRow(Node node, string property, bool unused, bool unused2)
		{
			Row row = FindRow(node, property, false);
			if (row != null)
				Remove(row);
		}

		/// <summary>
		/// Adds a row for the node and property in place of any row it had.
		/// </summary>
		public Row AddRow(Node node, string property, bool unused, bool unused2)
		{
			RemoveRow(node, property, false, false);

			ValueRow row = new ValueRow(node, property);
			rows.Add(row);
			return row;
		}

		/// <summary>
		/// Evaluates every row at the tick less the reference tick; returns whether a value changed.
		/// </summary>
		public bool UpdateTick(double tick, bool force)
		{
			double time = tick - referenceTick;
			bool changed = false;

			foreach (Row row in new List<Row>(rows))
			{
				if (!rows.Contains(row))
					continue;

				changed |= row.Update(time);

				if (row.Finished)
					Remove(row);
			}

			return changed;
		}

		private void Remove(Row row)
		{
			if (rows.Remove(row))
				row.OnRemove();
		}

		#endregion
	}
}

namespace Sony.RaldaVo.TextGen.CoreGraphics.Timeline
{
	using System;
	using Sony.RaldaVo.TextGen.CorePrimitives;
	using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;

	public class Row
	{
		public delegate void RemoveNotifyHandler(Row row);
		public event RemoveNotifyHandler RemoveNotify;

		private Node node;
		private string property;

		public Row(Node node, string property)
		{
			this.node = node;
			this.property = property;
		}

		public Node Node
		{
			get { return node; }
		}

		public string Property
		{
			get { return property; }
		}

		public virtual bool Finished
		{
			get { return false; }
		}

		public virtual bool Update(double time)
		{
			return false;
		}

		internal void OnRemove()
		{
			if (RemoveNotify != null)
				RemoveNotify(this);
		}
	}

	public class ValueRow : Row
	{
		private Block block = null;
		private NodeHandler invalidation = null;
		private object[] args = new object[] { };
		private double last = double.NaN;
		private bool finished = false;

		public ValueRow(Node node, string property)
			: base(node, property)
		{
		}

		public void Initialize(string name, object owner, Block block, bool absolute, bool unused, NodeHandler invalidation, object[] args)
		{
			this.block = block;
			this.invalidation = invalidation;
			this.args = args;
		}

		public override bool Finished
		{
			get { return finished; }
		}

		/// <summary>
		/// Sets the block's value at the time; before the start a fixed start value is held.
		/// </summary>
		public override bool Update(double time)
		{
			if (block == null)
				return false;

			double value;
			if (!block.Evaluate(time, Current, out value, out finished))
				return false;

			if (value == last)
				return false;

			bool convExceptionThrown;
			DataBinding.SetProperty(Node, Property, value, out convExceptionThrown);
			last = value;

			if (invalidation != null)
				invalidation(Node, args);

			return true;
		}

		private double Current
		{
			get { return System.Convert.ToDouble(DataBinding.GetProperty(Node, Property)); }
		}
	}

	public class Block
	{
		private double start;
		private double duration;
		private int repeat;
		private SegmentEvaluator evaluator;

		public Block(double start, double duration, int repeat, SegmentEvaluator evaluator)
		{
			this.start = start;
			this.duration = duration;
			this.repeat = repeat;
			this.evaluator = evaluator;
		}

		/// <summary>
		/// The value at the time, and whether the block has ended; false when there is none yet.
		/// </summary>
		public bool Evaluate(double time, double current, out double value, out bool finished)
		{
			finished = false;
			value = 0;

			if (time < start)
			{
				if (!evaluator.HasStart)
					return false;
				value = evaluator.Evaluate(current, 0);
				return true;
			}

			double local = time - start;
			double fraction = 1;
			if (duration > 0 && (repeat <= 0 || local < duration * repeat))
				fraction = (local % duration) / duration;
			else
				finished = true;

			value = evaluator.Evaluate(current, fraction);
			return true;
		}
	}
}

namespace Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
	using System;

	/// <summary>
	/// Goes from a to b over a block.
	/// </summary>
	public class SegmentEvaluator
	{
		private double from;
		private double to;
		private bool hasStart;

		public SegmentEvaluator(double from, double to)
		{
			this.from = from;
			this.to = to;
			this.hasStart = true;
		}

		protected SegmentEvaluator(double to)
		{
			this.to = to;
		}

		public bool HasStart
		{
			get { return hasStart; }
		}

		/// <summary>
		/// The value at a fraction of the block; a ramp without a start takes the value it finds
		/// at its first evaluation.
		/// </summary>
		public double Evaluate(double current, double fraction)
		{
			if (!hasStart)
			{
				from = current;
				hasStart = true;
			}

			return from + (to - from) * fraction;
		}
	}

	/// <summary>
	/// Goes from the value found at the block's start to the target.
	/// </summary>
	public class LinearRamp : SegmentEvaluator
	{
		public LinearRamp(double target)
			: base(target)
		{
		}
	}
}
