using System;
using CalbeFen;
using CalbeFen.Contract;

namespace ZalsaNor
{
    /// <summary>
    /// A find that cannot go on; it answers the request with its status and message.
    /// </summary>
    public class FinderException : Exception
    {
        public int Status { get; }

        public FinderException(string message, int status = TaldabexConstants.INTERNAL_ERROR_CODE_500) : base(message)
        {
            Status = status;
        }

        public ResponseV1 toDummyResponse(Request request)
        {
            return CommonUtil.DummyResponseObj(Status, request.step, request.flow_id, Message);
        }
    }
}
