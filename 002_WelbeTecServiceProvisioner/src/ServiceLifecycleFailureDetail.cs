/*
 * Carries a failure's classification and source, with optional native and ScmExitCode codes.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed record ServiceLifecycleFailureDetail(
    string Classification,string Source,int? NativeErrorCode=null,int? ScmExitCode=null);
