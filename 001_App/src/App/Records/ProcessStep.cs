/*
 * Declares nine ordered steps, with Step0 fixed at zero and each later member numbered
 * consecutively up to 8.
 */
namespace App.Records
{
    internal enum ProcessStep
    {
        Step0 = 0,
        Step1,
        Step2,
        Step3,
        Step4,
        Step5,
        Step6,
        Step7,
        Step8
    }
}
