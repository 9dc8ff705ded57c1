/*
 * Keeps log messages in memory in the order they are added; AddLog only appends to LoggerList.
 */
using System; 
using System.Collections.Generic; 

namespace ECC_Control 
{ 
    public class LoggerClass 
    { 
        public List<String> LoggerList;

        public LoggerClass()
        {
            LoggerList = new List<string>();
        }
        public void AddLog(string s)
        {
            LoggerList.Add(s); 
        }
    }
}
