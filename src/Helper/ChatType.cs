/*
 * Names three chat channels, with Say as the default zero value.
 */
namespace BlackjackSolver.Helper;

public enum ChatType
{
    Say, Alliance, Party
}
