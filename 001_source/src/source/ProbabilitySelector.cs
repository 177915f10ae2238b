using System;
using System.Collections.Generic;

namespace BehaviorTrees
{
	/// <summary>
	/// A composite node that randomly selects its children to execute based on their weights.
	/// </summary>
	public class ProbabilitySelector<E> : Composite<E> where E : Entity
	{
		private LinkedList<float> weights = new LinkedList<float>();
		private float sum;

		Random rand = new Random();

		/// Adds a child node and its weight.
		public void Add(float weight, Node<E> node)
		{
			// Add it to the behaviors list.
			if (weights.Last != null)
			{
				// Sum them up.
				weights.AddLast(weight + weights.Last.Value);
			}
			else
			{
				// Store them for the evaluate method.
				weights.AddLast(weight);
			}

			// Add to the sum.
			sum += weight;

			// Add it to the behaviors.
			base.Add(node);
		}

		public void Add(Node<E> node)
		{
			throw new Exception("You MUST specify weight");
		}

		public override Task<E> Evaluate(E entity)
		{
			// If all of the weights were the same, we could simply pick a random number up to
			// the count of the children as an index, BUT the weights may be different.
			// Think of it like a distance - we are simply picking a place on a line. So the
			// larger segments have a greater chance of getting picked.

			// Pick a place on the line.
			float randomValue = (float) rand.NextDouble();
			randomValue *= sum;

			// Find out which segment it was.
			LinkedListNode<float> node = weights.First;

			foreach (Node<E> child in children)
			{
				if (randomValue < node.Value)
				{
					// Segment.
					return child.Evaluate(entity);
				}

				node = node.Next;
			}

			// We shouldn't get here.
			throw new Exception("Something went terribly wrong in probability selector node");
		}
	}
}
