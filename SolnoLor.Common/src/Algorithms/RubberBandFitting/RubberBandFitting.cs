/*
 * Places a chain of nodes along X, each node choosing one point of its own fit function as its
 * position. Nodes are held both in a list and in a doubly linked chain through Previous and Next,
 * which the add methods keep consistent. Optimize visits the nodes first to last, and each weighs
 * how high a candidate point lies on its curve against how far it is from where up to two
 * neighbours on each side expect it. Later nodes already see the new positions of earlier ones.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoLor.Common.Algorithms.RubberBandFitting
{
	public class RubberBandFit
	{
		private List<RubberBandNode> _nodes = new List<RubberBandNode>();

		public void AddNodeAtEnd(RubberBandNode node)
		{
			if(_nodes.Count > 0)
			{
				RubberBandNode lastNode = _nodes.Last();
				lastNode.Next = node;
				node.Previous = lastNode;
			}
			_nodes.Add(node);
		}


		public void AddNodeAtFront(RubberBandNode node)
		{
			if(_nodes.Count > 0)
			{
				RubberBandNode firstNode = _nodes.First();
				firstNode.Previous = node;
				node.Next = firstNode;
				_nodes.Insert(0, node);
			}
			else
			{
				_nodes.Add(node);
			}
		}



		public void Optimize()
		{
			// optimize all nodes from the start to the end, iteratively.
			foreach(var node in _nodes)
				node.findOptimumEquilibriumPosition();
		}


		public void OptimizeMultipleAveraged()
		{
			for (int n = 0; n < _nodes.Count; n++)
			{
				var node = _nodes[n];
				// Nodes built without a fit function are skipped.
				if(node.FitFuction == null)
					continue;

				float[] resultYValues = new float[node.FitFuction.Count];
				float leftX = node.FitFuction[0].X;
				float rightX = node.FitFuction[node.FitFuction.Count - 1].X;

				// Neighbour window of up to five nodes on each side, clamped to the ends of the
				// list.
				int firstNodeIx = Math.Max(0, n - 5);
				int lastNodeIx = Math.Min(_nodes.Count - 1, n + 5);

				for(int m=firstNodeIx; m<=lastNodeIx; m++)
				{
				}
			}
		}
	}


	public class RubberBandNode
	{
		public RubberBandNode Previous;
		public RubberBandNode Next;
		public float PosX;
		public float BaseLengthX;

		public float GlobalFitMaximumY;
		public List<PointF_2D> FitFuction;

		/// <summary>
		/// Starts at float.MinValue so that the first point's Y becomes the maximum.
		/// </summary>
		private float _fitFunctionMaxY = float.MinValue;
		private float _springConstantX;
		private float _springConstantY;

		public RubberBandNode()
		{
		}

		public RubberBandNode(List<PointF_2D> fitFuction, float globalFitMaximumY, float springConstantX, float springConstantY, float baseLengthX)
		{
			FitFuction = fitFuction;
			GlobalFitMaximumY = globalFitMaximumY;
			_springConstantX = springConstantX;
			_springConstantY = springConstantY;
			BaseLengthX = baseLengthX;

			foreach (var data in FitFuction)
			{
				_fitFunctionMaxY = Math.Max(_fitFunctionMaxY, data.Y);
			}
		}

		public void findOptimumEquilibriumPosition()
		{
			var resultEnergy = float.MaxValue;
			var resultX = 0f;

			foreach (var e in FitFuction)
			{
				float positionSrpingEnergy = 0;

				int fittingNodeCount = 0;
				float proportionSum = 0;

				float distance = 0;

				var node = Previous;
				// Walks at most two nodes to the left; distance accumulates their base lengths, so
				// the second neighbour expects this node two gaps away.
				for (int x = 1; x <= 2; x++)
				{
					if (node != null)
					{
						distance += node.BaseLengthX;
						var potentialPosition = node.PosX + distance;
						// Signed deviation relative to the distance, so deviations from the left
						// and right can cancel. Example: a previous node at 10 with BaseLengthX 5
						// expects 15; for e.X 16 the proportion is -0.2, adding about -0.32
						// (0.2^0.7). Half a gap or more adds plus or minus 10000, which dominates
						// the sum.
						var proportion = (potentialPosition - e.X) / distance;
						if(Math.Abs(proportion) < 0.5f)
							proportionSum += (float)(Math.Pow(Math.Abs(proportion), 0.7) * Math.Sign(proportion));
						else
							proportionSum += 10000 * Math.Sign(proportion);

						fittingNodeCount++;
						node = node.Previous;
					}
					else
					{
						break;
					}
				}

				node = Next;
				distance = 0;

				for (int x = 1; x <= 2; x++)
				{
					if (node != null)
					{
						// On the right side the first gap is this node's own BaseLengthX, reached
						// through node.Previous.
						distance += node.Previous.BaseLengthX;
						var potentialPosition = node.PosX - distance;
						var proportion = (potentialPosition - e.X) / distance;
						if (Math.Abs(proportion) < 0.5f)
							proportionSum += (float)(Math.Pow(Math.Abs(proportion), 0.7) * Math.Sign(proportion));
						else
							proportionSum += 10000 * Math.Sign(proportion);


						fittingNodeCount++;
						node = node.Next;
					}
					else
					{
						break;
					}
				}

				// With no neighbours, fittingNodeCount is 0, so there is no spring energy and
				// only the function energy decides the position.
				positionSrpingEnergy = fittingNodeCount == 0 ? 0 : (_springConstantX) * Math.Abs(proportionSum / fittingNodeCount);

				// Zero at the node's own curve maximum and larger the lower the point lies, scaled
				// by GlobalFitMaximumY.
				float functionEnergy = _springConstantY * (_fitFunctionMaxY - e.Y) / GlobalFitMaximumY;

				var energy = positionSrpingEnergy + functionEnergy;

				// The strict comparison keeps the first point among equal energies; with an empty
				// fit function PosX becomes 0.
				if (resultEnergy > energy)
				{
					resultEnergy = energy;
					resultX = e.X;
				}
			}

			PosX = resultX;
		}

		public float getNextBasePosition()
		{
			// The position where the next node is expected, matching the left-neighbour
			// expectation in findOptimumEquilibriumPosition.
			return PosX + BaseLengthX;
		}

	}
}
