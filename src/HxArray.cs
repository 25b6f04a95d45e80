/// <summary>
/// Non-generic Haxe array interface with indexed access, join, reverse, splicing and iteration.
/// </summary>
[haxe.lang.GenericInterface(typeof(HxArray<object>))]
public interface HxArray : haxe.lang.IHxObject, haxe.lang.IGenericObject {
	object Array_cast<T_c>();
	string join(string sep);
	void reverse();
	void spliceVoid(int pos, int len);
	string toString();
	object iterator();
	object this[int key] {
		get;
		set;
	}
}
