/*
 * Four modes, numbered 0 to 3: Inputs, Outputs and the two InputsAndOutputs variants, H and V.
 */
namespace Zalrafen.Designer
{
  public enum PEMode
  {
    Inputs = 0,

    Outputs = 1,

    InputsAndOutputsH = 2,

    InputsAndOutputsV = 3,
  }
}
