/*
 * List of RADIUS attributes with lookups by attribute type: CountType compares each attribute's
 * raw type byte, while Find returns the first attribute whose AttributeType matches, or null.
 */
using System.Collections.Generic;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
	public class RadiusAttributeCollection : System.Collections.Generic.List<RadiusAttribute>
	{
		public int CountType(RadiusAttributeType type)
		{
			int count = 0;
			foreach (RadiusAttribute attr in this)
			{
				if (attr.TypeField == (byte)type)
					count++;
			}

			return count;
		}

		public RadiusAttribute Find(RadiusAttributeType type)
		{
			foreach (RadiusAttribute attr in this)
			{
				if (attr.AttributeType == type)
					return attr;
			}

			return null;
		}
	}
}
