using System;

[Flags]
internal enum OperandOptions
{
  None
}
