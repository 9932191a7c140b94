/*
 * Defines two message-only exceptions, BEIDException and BEIDNotFoundException, both deriving
 * straight from ApplicationException and not from each other.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace eIDConfig.BEID
{
   public class BEIDException : System.ApplicationException
   {
      public BEIDException(string message) : base(message)
      {
      }
   }
   
   public class BEIDNotFoundException : System.ApplicationException
   {
      public BEIDNotFoundException(string message) : base(message)
      {
      }
   }
}
