/*
 * Names three bootstrap kinds, numbered from zero: hello, challenge and admission.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameBootstrapKind {
    Hello = 0,
    Challenge = 1,
    Admission = 2,
}
