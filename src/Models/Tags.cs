/*
 * The content feed's tags, as ConnectorsViewModel.GetConnectors reads them with System.Text.Json.
 */
using System.Collections.Generic;

namespace Speckle.Manager.Models;

public class Tags
{
  public List<Tag> tags { get; set; }
}

public class Tag
{
  public string name { get; set; }
  public string description { get; set; }
  public string feature_image { get; set; }
  public string slug { get; set; }
  public string codeinjection_head { get; set; }
}
