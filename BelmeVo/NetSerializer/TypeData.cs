/*
 * Holds a type ID fixed at construction plus emitted writer and reader method handles and their IL
 * generators.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace BelmeVo.NetSerializer
{
	internal sealed class TypeData
	{
		public readonly ushort TypeID;
		public bool IsDynamic;

		public MethodInfo WriterMethodInfo;
		public ILGenerator WriterILGen;
		public MethodInfo ReaderMethodInfo;
		public ILGenerator ReaderILGen;

		public TypeData(ushort typeID)
		{
			this.TypeID = typeID;
		}
	}
}
