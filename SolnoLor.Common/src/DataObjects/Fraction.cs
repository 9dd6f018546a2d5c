/*
 * Keeps exact mixed-number values for musical timing (a whole part plus numerator over
 * denominator) and caches a float copy after each change. The constructor, the numerator and
 * denominator setters, add and sub all run simplify, which reduces by the GCD, moves any improper
 * part into wholeValue and scales down terms above the limit; setRealValue then refreshes the
 * cache. The ordering operators compare that cached float, while equality cross-multiplies the
 * expanded numerators. add and sub change the instance and return it, whereas plus and minus copy
 * the left operand first so neither input changes.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.DataObjects
{
	/// <summary>
	/// Class representing fractions and the operations on them.
	/// 
	/// 
	/// Be Carefull: The calculation functions are consistent for:
	/// (numerator>=0) xor (denominator>0)
	/// </summary>
	[Serializable()]
	public class Fraction : IComparable, IComparer<Fraction>
	{
		/// <summary>
		/// simplify scales down any term above this limit, so the product of two terms within the
		/// limit still fits an int.
		/// </summary>
		private const int maximumAllowedNumber = 46340; //Math.pow(2,15.5), sqrt of int.max

		/// <summary>
		/// For a simplified fraction the numerator's magnitude is below the denominator, and the
		/// integer part is held in wholeValue.
		/// </summary>
		private int numerator;
		private int denominator;
		private int wholeValue;
		/// <summary>
		/// Cached wholeValue + numerator/denominator; the comparison operators read only this, so
		/// every change to the three terms must be followed by setRealValue.
		/// </summary>
		private float realValue;

		/// <summary>
		/// With simplify false the terms are kept as given, so 6/4 stays 6/4; with true the GCD 2
		/// gives 3/2, which then becomes wholeValue 1 and 1/2.
		/// </summary>
		public Fraction(int numerator = 0, int denominator = 1, int wholeValue = 0, bool simplify = true)
		{
			this.numerator = numerator;
			this.denominator = denominator;
			this.wholeValue = wholeValue;
			if (simplify == true) {
				this.simplify();
			}
			setRealValue();
		}

		public static Fraction createFromFraction(Fraction fraction)
		{
			// Copies the terms without simplifying, so the copy keeps the exact representation,
			// even an unreduced one.
			return new Fraction(fraction.numerator, fraction.denominator, fraction.wholeValue, false);
		}

		public int Numerator
		{
			get
			{
				return numerator;
			}
			set
			{
				if (numerator != value) {
					numerator = value;
					// The setter re-simplifies, so reading Numerator back may not return the value
					// just set: setting 6 over a denominator of 4 reads back as 1 with wholeValue
					// raised by 1.
					simplify();
					setRealValue();
				}
			}
		}

		public int Denominator
		{
			get
			{
				return denominator;
			}
			set
			{
				if (denominator != value) {
					denominator = value;
					// When the numerator is zero, simplify would reset the new denominator to 1,
					// so it is skipped.
					if (numerator != 0) {
						simplify();
					}
					setRealValue();
				}
			}
		}

		public int WholeValue
		{
			get
			{
				return wholeValue;
			}
			set
			{
				if (wholeValue != value) {
					wholeValue = value;
					// Only the cache needs refreshing, because the whole part does not take part
					// in reducing numerator and denominator.
					setRealValue();
				}
			}
		}

		public int getExpandedNumerator()
		{
			// Folds the whole part into the numerator: 2 1/3 gives 2*3+1 = 7.
			return wholeValue * denominator + numerator;
		}

		public bool isNegative()
		{
			// The sign comes from the cached float rather than the terms, because the whole part
			// and the numerator can carry different signs.
			return realValue < 0;
		}

		public float RealValue
		{
			get
			{
				return realValue;
			}
		}

		/// <summary>
		/// Creates a new fraction form a float with a certain error bound, this fraction may have a larger numerator or denominator.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <param name="epsilonForPrecision">Difference between created fraction and original value.</param>
		public static Fraction approximateFractionFromValue(double value, double epsilonForPrecision)
		{
			// Truncates to get the integer part, and the search then works only on the remainder.
			int wholeValue = (int)value;
			double valueAfterComma = value - wholeValue;
			int numerator = 1;
			int denominator = 1;
			double currentValue = (double)numerator / denominator;
			// Raises the numerator while the guess is below the remainder; otherwise it adds one
			// to the denominator and resets the numerator to the nearest value for it. For 0.3
			// with epsilon 0.01 the search ends at 3/10.
			while (Math.Abs(currentValue - valueAfterComma) > epsilonForPrecision)//find the nearest fraction.
			{
				if (currentValue < valueAfterComma) numerator++;
				else {
					denominator++;
					numerator = (int)Math.Round(valueAfterComma * denominator);

				}
				currentValue = (double)numerator / denominator;
			}
			return new Fraction(numerator, denominator, wholeValue, true);
		}

		/// <summary>
		/// Subtraction-based GCD: gcd(6,4) goes 6-4=2, 4-2=2, 2-2=0 and returns 2. An a of zero
		/// returns b, and a b of 1 returns 1 at once.
		/// </summary>
		private static int greatestCommonDenominator(int a, int b)
		{
			if (a != 0 && b != 1) {
				while (b != 0) {
					if (a > b) {
						a -= b;
					}
					else {
						b -= a;
					}
				}
				return a;
			}
			return a == 0 ? b : 1;
		}

		/// <summary>
		/// Equals the specified obj.
		/// This is separately done to increase performance (to avoid the instanceof comparissons)
		/// </summary>
		/// <returns>True, if both fractions are equal.</returns>
		/// <param name="obj">Obj.</param>
		private static bool equals(Fraction f1, Fraction f2)
		{
			// Cross-multiplies the expanded numerators, so 1/2 and 2/4, or 1 0/1 and 2/2, compare
			// equal without simplifying; the cross products are taken in long.
			return ((long)(f1.wholeValue * f1.denominator + f1.numerator) * (long)f2.denominator == (long)(f2.wholeValue * f2.denominator + f2.numerator) * (long)f1.denominator);
		}

		public override bool Equals(Object obj)
		{
			if (obj == null) return false;
			// A non-Fraction obj becomes null through as and therefore compares unequal.
			return this.equals(obj as Fraction);
		}

		/// <summary>
		/// Prints the fraction. If the wholeValue is not equal zero, then the wholeValue comes first then the fraction.
		/// </summary>
		/// <returns>The string.</returns>
		public override String ToString()
		{
			// The fractional part is printed even when it is zero, so a whole 3 prints as "3 0/1"
			// and zero prints as "0/1".
			string fractionString = numerator.ToString() + '/' + denominator.ToString();
			if (wholeValue != 0) {
				fractionString = wholeValue.ToString() + " " + fractionString;
			}
			return fractionString;
		}

		/// <summary>
		/// expands both numerator and denominator with a given value.
		/// </summary>
		/// <param name="expansionValue">Expansion value.</param>
		public void expand(int expansionValue)
		{
			// Scales both terms and then folds the whole part in at the new denominator: 1 1/2
			// expanded by 2 gives 2/4, then 2 + 1*4 = 6/4, which is the same value.
			numerator *= expansionValue;
			denominator *= expansionValue;
			if (wholeValue != 0) {
				numerator += wholeValue * denominator;
				wholeValue = 0;
			}
		}

		/// <summary>
		/// Add the specified fraction to the current fraction.
		/// </summary>
		/// <param name="fraction">The new fraction to be added to this one.</param>
		public Fraction add(Fraction fraction)
		{
			// Cross-multiplies the expanded numerators over the product of the denominators: 1/2 +
			// 1 1/3 gives (1*3 + 4*2)/6 = 11/6, which simplify turns into 1 5/6.
			numerator = (wholeValue * denominator + numerator) * fraction.denominator + (fraction.wholeValue * fraction.denominator + fraction.numerator) * denominator;
			denominator *= fraction.denominator;
			// wholeValue is reset because it is already folded into the new numerator.
			wholeValue = 0;
			simplify();
			setRealValue();
			return this;
		}

		/// <summary>
		/// Subtract the specified fraction from the current fraction.
		/// </summary>
		/// <param name="fraction">The new fraction to be subtracted to this one.</param>
		public Fraction sub(Fraction fraction)
		{
			// Same scheme as add. Because integer division truncates toward zero, a negative
			// result keeps its sign on both parts: 1/2 - 2 gives -3/2, which becomes whole -1 and
			// -1/2.
			numerator = (wholeValue * denominator + numerator) * fraction.denominator - (fraction.wholeValue * fraction.denominator + fraction.numerator) * denominator;
			denominator *= fraction.denominator;
			wholeValue = 0;
			simplify();
			setRealValue();
			return this;
		}

		public Fraction getHalfLength()
		{
			// Halves the whole part and the fractional part separately and adds them into a new
			// fraction, leaving this one unchanged: 1 1/2 gives 1/2 + 1/4 = 3/4.
			return new Fraction(WholeValue, 2).add(new Fraction(Numerator, Denominator * 2));
		}

		public void addHalfLength()
		{
			// Grows this fraction in place by half of itself, so 1/2 becomes 3/4.
			this.add(this.getHalfLength());
		}

		/// <summary>
		/// Quantizes the fraction to a smaller denominator, so that there is no other fraction with smaller denominator and a difference smaller than this fraction and the old fraction.
		/// </summary>
		/// <param name="maxAllowedDenominator">New maximum denominator.</param>
		public Fraction quantize(int maxAllowedDenominator)
		{
			// Returns this instance itself, not a copy, when the denominator already fits.
			if (denominator <= maxAllowedDenominator) return this;
			else {
				// Steps the numerator up, re-simplifying through the setter each time, until the
				// denominator fits: 5/12 with a limit of 4 becomes 6/12 = 1/2.
				Fraction nearestUpperFraction = new Fraction(numerator + 1, denominator, wholeValue);
				while (nearestUpperFraction.Denominator > maxAllowedDenominator) {
					nearestUpperFraction.Numerator++;
				}

				if (numerator != 0)
				{
					Fraction nearestLowerFraction = new Fraction(numerator - 1, denominator, wholeValue);
					while (nearestLowerFraction.Denominator > maxAllowedDenominator) {
						nearestLowerFraction.Numerator--;
					}

					// The nearer candidate wins. On a tie the upper one is returned, and so it is
					// when the lower one has fallen to zero, which is no length.
					if (nearestLowerFraction.RealValue != 0 && minus(this, nearestLowerFraction) < minus(nearestUpperFraction, this)) {
						return nearestLowerFraction;
					}
				}
				return nearestUpperFraction;
			}
		}

		/// <summary>
		/// Determines whether the specified f Fraction is equal to this Fraction.
		/// </summary>
		/// <returns>True, if both fractions are equal.</returns>
		/// <param name="f">The Fraction to compare with the current Fraction.</param>
		public bool equals(Fraction f)
		{
			// The casts to object keep these checks from re-entering the overloaded == operator.
			if ((object)this == (object)f) return true;
			if ((object)f == null) return false;
			return equals(this, f);
		}

		public int CompareTo(Object obj)
		{
			// Orders by the cached float; an argument that is not a Fraction makes the cast throw.
			if (this > (Fraction)obj) return 1;
			else if (this < (Fraction)obj) return -1;
			return 0;
		}

		public String toFloatString()
		{
			return RealValue.ToString();
		}

		public int Compare(Fraction x, Fraction y)
		{
			// Uses the same float-based order as CompareTo, so the class can be passed as a
			// comparer to sorts.
			if (x > y) return 1;
			else if (x < y) return -1;
			return 0;
		}

		private void setRealValue()
		{
			// Mixed value as a float: 1 1/2 gives 1.5, and whole -1 with -1/2 gives -1.5.
			realValue = wholeValue + (float)numerator / denominator;
		}

		private void simplify()
		{
			if (numerator == 0) {
				// Zero is normalized to 0/1 whatever its old denominator was.
				denominator = 1;
			}
			else {
				// Reduces by the GCD of the magnitudes, so each term keeps its own sign.
				int gcm = greatestCommonDenominator(System.Math.Abs(numerator), System.Math.Abs(denominator));
				numerator /= gcm;
				denominator /= gcm;
				// Moves the improper part into wholeValue: 7/3 adds 2 to the whole part and leaves
				// 1/3.
				int additionalWholeValue = numerator / denominator;
				if (additionalWholeValue != 0) {
					wholeValue += additionalWholeValue;
					numerator -= additionalWholeValue * denominator;
					if (numerator == 0) {
						denominator = 1;
					}
				}
				if (denominator > maximumAllowedNumber) {
					// Divides both terms by the same factor and rounds, so the value becomes
					// approximate: 1/50000 is divided by 50000/46340, giving round(0.93) = 1 over
					// 46340.
					double value = denominator / (double)maximumAllowedNumber;
					numerator = (int)Math.Round(numerator / value);
					denominator = (int)Math.Round(denominator / value);
				}
				if (numerator > maximumAllowedNumber) {
					// Applies the same proportional scaling when the numerator is above the limit.
					double value = numerator / (double)maximumAllowedNumber;
					numerator = (int)Math.Round(numerator / value);
					denominator = (int)Math.Round(denominator / value);
				}
			}
		}

		//inline operators
		public static Fraction plus(Fraction f1, Fraction f2)
		{
			// Works on a copy so that add changes neither input.
			Fraction sum = createFromFraction(f1);
			sum.add(f2);
			return sum;
		}

		public static Fraction minus(Fraction f1, Fraction f2)
		{
			Fraction difference = createFromFraction(f1);
			difference.sub(f2);
			return difference;
		}

		public static bool operator >(Fraction f1, Fraction f2)
		{
			return (f1.RealValue > f2.RealValue);
		}

		public static bool operator <(Fraction f1, Fraction f2)
		{
			return (f1.RealValue < f2.RealValue);
		}

		public static bool operator ==(Fraction f1, Fraction f2)
		{
			//both null (test f1==null && f2==null doesn't work correctly, because f1 and f2 are objects)
			bool isF1Null = (((object)f1) == null);
			bool isF2Null = (((object)f2) == null);
			if (isF1Null != isF2Null) return false; //one null (has to have equals function)
			if (isF1Null) return true; //both null
			return equals(f1, f2);
		}

		public static bool operator !=(Fraction f1, Fraction f2)
		{
			return !(f1 == f2);
		}

		public static bool operator >=(Fraction f1, Fraction f2)
		{
			// Defined as not less-than, so it follows the float comparison rather than ==.
			return (!(f1 < f2));
		}

		public static bool operator <=(Fraction f1, Fraction f2)
		{
			return (!(f1 > f2));
		}

		public override int GetHashCode()
		{
			// Hashes the reduced expanded value, so fractions that compare equal share a hash.
			int n = wholeValue * denominator + numerator;
			int d = denominator;
			if (n == 0 || d == 0) return 0;
			if (d < 0) {
				n = -n;
				d = -d;
			}
			int g = greatestCommonDenominator(System.Math.Abs(n), d);
			return unchecked((n / g) * 31 + (d / g));
		}

		public static Fraction multiply(Fraction f1, Fraction f2)
		{
			// Multiplies the expanded numerators and the denominators, then simplifies: 1 1/2 *
			// 2/3 gives 3*2 over 2*3 = 6/6, which becomes 1 0/1.
			return new Fraction((f1.wholeValue * f1.denominator + f1.numerator) * (f2.wholeValue * f2.denominator + f2.numerator), f1.denominator * f2.denominator);
		}

		/// <summary>
		/// Creates a new fraction form a float with a certain denominator precision
		/// </summary>
		public static Fraction getFraction(double realValue, int denominatorPrecision)
		{
			// Rounds to the nearest multiple of 1/denominatorPrecision: 0.3 with precision 8 gives
			// round(2.4) = 2, so 2/8, which simplifies to 1/4.
			int numerator = (int)System.Math.Round(realValue / (1.0 / denominatorPrecision));
			return new Fraction(numerator, denominatorPrecision);
		}

		/// <summary>
		/// Returns the min fraction.
		/// </summary>
		/// <returns>The min.</returns>
		/// <param name="f1">The first fraction.</param>
		/// <param name="f2">The second fraction.</param>
		public static Fraction fractionMin(Fraction f1, Fraction f2)
		{
			// When the float values are equal, f2 is returned.
			return f1 < f2 ? f1 : f2;
		}

		/// <summary>
		/// Returns the max fraction.
		/// </summary>
		/// <returns>The max.</returns>
		/// <param name="f1">The first fraction.</param>
		/// <param name="f2">The second fraction.</param>
		public static Fraction fractionMax(Fraction f1, Fraction f2)
		{
			return f1 > f2 ? f1 : f2;
		}
	}
}
