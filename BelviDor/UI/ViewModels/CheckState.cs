/*
 * Declares CheckState, a four-value enum whose members run Ok, Warning, Problem, Info.
 */
using BelviDor.Core.Errors;

namespace BelviDor.UI.ViewModels;

public enum CheckState { Ok, Warning, Problem, Info }
