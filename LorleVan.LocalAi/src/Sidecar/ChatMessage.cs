/*
 * Represents one chat message as a role and content pair that Newtonsoft.Json writes under the
 * keys "role" and "content"; the three static factories set Role to the fixed string "system",
 * "user" or "assistant" and store content unchanged, null included.
 */
using Newtonsoft.Json;

namespace LorleVan.LocalAi.Sidecar
{
   public class ChatMessage
   {
      [JsonProperty("role")]
      public string Role { get; set; }

      [JsonProperty("content")]
      public string Content { get; set; }

      /// <summary>Creates a system-role message.</summary>
      public static ChatMessage System(string content)
      {
         return new ChatMessage { Role = "system", Content = content };
      }

      /// <summary>Creates a user-role message.</summary>
      public static ChatMessage User(string content)
      {
         return new ChatMessage { Role = "user", Content = content };
      }

      /// <summary>Creates an assistant-role message.</summary>
      public static ChatMessage Assistant(string content)
      {
         return new ChatMessage { Role = "assistant", Content = content };
      }
   }
}
