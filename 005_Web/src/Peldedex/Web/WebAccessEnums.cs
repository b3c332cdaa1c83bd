/*
 * Two enums name what a page needs before access and the possible results of a login attempt.
 */
using System.Security.Cryptography;



namespace Peldedex.Web;



internal enum AccessRequirement

{

    None,

    Password,

    Unavailable,

}



internal enum LoginOutcome

{

    Succeeded,

    WrongPassword,

    LockedOut,

    NotRequired,

    Unavailable,

}
