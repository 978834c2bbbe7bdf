/*
 * Generic delegate shapes for callbacks that take one to three parameters, with or without a
 * return value.
 */
namespace L2.GeneralFunctionLibrary.Delegates
{
	public delegate void SingleParamDelegate<T>(T param);
	public delegate R ReturnSingleParamDelegate<T, R>(T param);
	public delegate R ReturnTwoParamsDelegate<T1, T2, R>(T1 param1, T2 param2);
	public delegate void TwoParamsDelegate<T1, T2>(T1 param1, T2 param2);
	public delegate void ThreeParamsDelegate<T1, T2, T3>(T1 param1, T2 param2, T3 param3);
}
