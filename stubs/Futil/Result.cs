// Stand-in for the maker's Futil library (not published): the result shapes the handlers serialize.
using System.Collections.Generic;

namespace Futil
{
    public class Result
    {
        public bool Success { get; set; }
        public string ErrorString { get; set; }
        public string OBJ { get; set; }
    }

    public class Result<T>
    {
        public List<T> Data { get; set; }
        public bool Success { get; set; }
        public string ErrorString { get; set; }
        public string MSG { get; set; }
        public string OBJ { get; set; }
        public string Reserve { get; set; }
        public int Total { get; set; }
        public int PageSize { get; set; }
    }

    public class Result<T1, T2> : Result<T1>
    {
        public T2 OBJ2 { get; set; }
        public List<string> Data2 { get; set; }
    }

    public class ExecuteResult
    {
        public bool Success { get; set; }
        public string ResultString { get; set; }
        public int ID { get; set; }
    }
}
