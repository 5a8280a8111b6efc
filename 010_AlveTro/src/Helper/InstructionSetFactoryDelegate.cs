/*
 * Factory signature that builds an instruction set from instruction text.
 */
using AlveTro.Helper.StrategySelections;

namespace AlveTro.Helper;

public delegate IInstructionSet InstructionSetFactoryDelegate(
    string instructionText);
