/*
 * Positional records that carry request inputs, each keyed by an integer server id; being records,
 * they compare by value and their properties are init-only, and the port is nullable so a request
 * can leave it out.
 */
namespace SQLPlanner.Models;

public record SaveConnectionRequest(int ServerId, string Tech, string Name, string Host, int? Port,
    string User, string Pass, string Db, bool UseEncryption, string Color);
public record ServerIdRequest(int ServerId);
public record DatabasesRequest(int ServerId, string DbName);
public record TableDetailsRequest(int ServerId, string DbName, string TableName);
public record DetailScriptRequest(int ServerId, string DbName, string TableName, string Kind, string ItemName);
public record ServerCatalogRequest(int ServerId, string Kind);
