# make: the stand-ins into src/Bin and the database from the schema; make run: the site at
# http://127.0.0.1:8080/; make test: the tests against a copy of the site with a fresh database.
SITE = src
DB = $(SITE)/App_Data/registry.db
STANDINS = $(SITE)/Bin/StandIns.dll
TEST_SITE = build/test-site
PORT = 8080
TEST_PORT = 8081

all: $(STANDINS) $(DB)

$(STANDINS): $(wildcard stubs/*.cs)
	mkdir -p $(SITE)/Bin
	mcs -target:library -out:$@ -r:System.Data -r:System.Web -r:Mono.Data.Sqlite $^

$(DB):
	sqlite3 $@ < $(SITE)/App_Data/schema.sql

run: all
	host/serve $(SITE) $(PORT)

test: $(STANDINS)
	rm -rf $(TEST_SITE) && mkdir -p build && cp -r $(SITE) $(TEST_SITE)
	rm -f $(TEST_SITE)/App_Data/registry.db $(TEST_SITE)/App_Data/error.log
	sqlite3 $(TEST_SITE)/App_Data/registry.db < $(SITE)/App_Data/schema.sql
	host/serve $(TEST_SITE) $(TEST_PORT) & pid=$$!; \
	for i in $$(seq 60); do curl -s -o /dev/null http://127.0.0.1:$(TEST_PORT)/SignIn.axd && break; sleep 1; done; \
	SITE_URL=http://127.0.0.1:$(TEST_PORT)/ SITE_DB=$(CURDIR)/$(TEST_SITE)/App_Data/registry.db dotnet test tests; rc=$$?; kill $$pid; wait $$pid; exit $$rc

.PHONY: all run test
