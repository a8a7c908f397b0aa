/*
 * A typed collection of c_LBC items built on c_PQA. Its public add, remove and indexer calls
 * reject null. c_ZGA makes a fresh c_LBC for each child index, stores it and returns it to be
 * filled.
 */
using System;


class c_OBC : c_PQA, c_WGA
{
	internal c_OBC() : base(c_XGA.c_ZQA)
	{
	}

	public void c_WD(c_LBC capability)
	{
		if (capability == null)
		{
			throw new ArgumentNullException("capability");
		}
		base.c_WD(capability);
	}

	new public void c_FEA(c_LBC[] array, int index)
	{
		CopyTo(array, index);
	}

	c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
	{
		c_WGA item = new c_LBC();
		base.c_WD(item);
		return item;
	}

	public void c_NE(c_LBC capability)
	{
		if (capability == null)
		{
			throw new ArgumentNullException("capability");
		}
		base.c_NE(capability);
	}

	new public c_LBC this[int index]
	{
		get
		{
			return (c_LBC)base[index];
		}
		set
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			base[index] = value;
		}
	}

	public c_LBC this[string oid]
	{
		get
		{
			if (oid == null)
			{
				throw new ArgumentNullException("oid");
			}
			// Scans in stored order, and the first item whose c_RRA value equals the string
			// ordinally wins. Null means no match.
			foreach (c_LBC capability in this)
			{
				if (capability.c_RRA.Value == oid)
				{
					return capability;
				}
			}
			return null;
		}
	}
}
