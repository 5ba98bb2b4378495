/*
 * A serializable Update that also carries an Int32 return code.
 */
using System;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class ExecutableUpdate : Update
    {
        public Int32 ReturnCode { get; set; }
    }
}
