/*
 * Declares generic delegate families: void delegates taking one to six typed parameters, delegates
 * with result type RTN taking one to five, and parameterless forms with and without a result.
 */
namespace Common.Utility
{
  #region Parameterized Delegates
  /// <summary>
  /// Delegates for one to six parameters, with and without a return value.
  /// </summary>
  public delegate void ParameterizedDelegate<P1>(P1 p1);
  public delegate void ParameterizedDelegate<P1,P2>(P1 p1, P2 p2);
  public delegate void ParameterizedDelegate<P1, P2, P3>(
    P1 p1, P2 p2, P3 p3
  );
  public delegate void ParameterizedDelegate<P1, P2, P3, P4>(
    P1 p1, P2 p2, P3 p3, P4 p4
  );
  public delegate void ParameterizedDelegate<P1, P2, P3, P4, P5>(
    P1 p1, P2 p2, P3 p3, P4 p4, P5 p5
  );
  public delegate void ParameterizedDelegate<P1, P2, P3, P4, P5, P6>(
    P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6
  );
  #endregion


  #region Paramterized Returning Delegates
  /// <summary>
  /// The result type comes first and the parameter types follow, so
  /// ParameterizedReturnDelegate&lt;bool, string&gt; takes a string and returns a bool.
  /// </summary>
  public delegate RTN ParameterizedReturnDelegate<RTN, P1>(
    P1 p1
  );
  public delegate RTN ParameterizedReturnDelegate<RTN, P1, P2>(
    P1 p1, P2 p2
  );
  public delegate RTN ParameterizedReturnDelegate<RTN, P1, P2, P3>(
    P1 p1, P2 p2, P3 p3
  );
  public delegate RTN ParameterizedReturnDelegate<RTN, P1, P2, P3, P4>(
    P1 p1, P2 p2, P3 p3, P4 p4
  );
  public delegate RTN ParameterizedReturnDelegate<RTN, P1, P2, P3, P4, P5>(
    P1 p1, P2 p2, P3 p3, P4 p4, P5 p5
  );
  #endregion


  #region Parameterless Delegates
  /// <summary>
  /// Zero-argument forms; for example, ParameterlessReturnDelegate&lt;int&gt; returns an int and
  /// takes no input.
  /// </summary>
  public delegate void ParameterlessDelegate();
  public delegate RTN ParameterlessReturnDelegate<RTN>();
  #endregion
}
