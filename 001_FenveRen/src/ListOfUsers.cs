/*
 * Parses a text body into parallel lists, with one entry per accepted record. Records are split on
 * "\n\r" or "\n\n", and fields within a record are split on semicolons. Records with fewer than
 * nine fields are skipped. The same index refers to the same record in every list except the
 * first-name and last-name lists. Those two get an entry only when the first field holds exactly
 * one comma, so their indexes can fall out of step with the rest.
 */
using System;
using System.Collections.Generic;

namespace FenveRen
{
   public class ListOfUsers
   {
      /// <summary>
      /// UserFirstnames and UserLastnames may be shorter than the other lists, so do not index them
      /// with another list's index.
      /// </summary>
      public List<string> UserFirstnames = new List<string>();
      public List<string> UserLastnames = new List<string>();
      public List<string> UserDirectories = new List<string>();
      public List<string> UserEmails = new List<string>();
      public List<string> UserPasswords = new List<string>();
      public List<string> UserPrivatePasswords = new List<string>();
      public List<string> UserPublicPasswords = new List<string>();
      public List<string> UserNames = new List<string>();
      public List<string> UserCities = new List<string>();
      public List<string> UserID = new List<string>();
      public List<uint> UserContactsAddedCounters = new List<uint>();
      public List<string> UserPasswordType = new List<string>();
      public List<bool> UserUseWhiteListSystemForEmail = new List<bool>();

      public ListOfUsers(String body)
      {
         //--The previous code is body separated by carriage returns.  So get back the array of strings that were returned.
         string[] records;
         // A single line break does not end a record. For example, "a...\r\n\r\nb..." is split at
         // its "\n\r" into two records, and the stray "\r" or "\n" left at the edges is removed
         // later by Trim.
         string[] separator = { "\n\r", "\n\n" };
         records = body.Split(separator, System.StringSplitOptions.RemoveEmptyEntries);
         foreach (string s in records)
         {
            //--We want to set the Email information to be retrieved.
            string[] fields = s.Split(';');

            // Shorter records are dropped without any log entry or error.
            if (fields.Length >= 9)
            {
               UserDirectories.Add(fields[0].Trim());
               UserNames.Add(fields[1].Trim());
               UserEmails.Add(fields[2].Trim());
               UserPrivatePasswords.Add(fields[3].Trim());
               UserPublicPasswords.Add(fields[4].Trim());
               UserPasswords.Add(fields[5].Trim());
               UserCities.Add(fields[6].Trim());
               UserID.Add(fields[7].Trim());
               // This field is not trimmed, but Convert.ToUInt32 allows surrounding whitespace.
               // Text that is not a number, or a negative value, throws out of the constructor,
               // and the earlier lists have already received this record's entries.
               UserContactsAddedCounters.Add(Convert.ToUInt32(fields[8]));
               // The tenth field is optional like the eleventh; without it the type is empty.
               if (fields.Length >= 10)
                  UserPasswordType.Add(fields[9]);
               else
                  UserPasswordType.Add("");

               if (fields.Length >= 11)
               {
                  // The field is parsed as a number and then turned into a bool, so "1" gives
                  // true, "0" gives false and any other nonzero number gives true.
                  UserUseWhiteListSystemForEmail.Add(Convert.ToBoolean(Convert.ToInt16(fields[10])));
               }
               else
                  UserUseWhiteListSystemForEmail.Add(false);

               // The names come from the first field, the same one stored as the directory:
               // "Smith, John" gives first name "John" and last name "Smith".
               string[] nameParts = fields[0].Split(',');
               if (nameParts.Length == 2)
               {
                  UserFirstnames.Add(nameParts[1].Trim());
                  UserLastnames.Add(nameParts[0].Trim());
               }
            }
         }
      }
   }
}
