/*
 * The posts API's answer, as HomeViewModel reads it with System.Text.Json.
 */
using System.Collections.Generic;

namespace Speckle.Manager.Models;

public class BlogPosts
{
  public List<Post> posts { get; set; }
}

public class Post
{
  public string id { get; set; }
  public string title { get; set; }
  public string excerpt { get; set; }
  public string url { get; set; }
  public string feature_image { get; set; }
  public string published_at { get; set; }
}
