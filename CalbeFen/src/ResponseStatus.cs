/*
 * Integer status codes using HTTP values: 200 success, 500 error, 404 not found.
 */
using CalbeFen;

namespace CalbeFen
{
    public class ResponseStatus
    {
        public const int SUCCESS = 200;
        public const int ERROR = 500;
        public const int NOT_FOUND = 404;
    }
}
